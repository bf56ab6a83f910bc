/*
 * Keeps a set of claim IDs that were marked paid locally but not yet confirmed with a remote
 * endpoint, saved one per line in a text file under the persistent data path. MarkPaid adds an ID
 * and saves it. ConfirmAll starts one request coroutine per ID on the plugin instance. An ID
 * leaves the set, and the file is rewritten, once the server reports success or says it does not
 * know the claim.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace BRCGambling;

public static class RedeemClaims
{
    /// <summary>
    /// Holds IDs with a request still under way, so a repeated ConfirmAll does not send a second
    /// request for the same claim before the first one ends.
    /// </summary>
    private static readonly HashSet<string> inFlight = new HashSet<string>();

    private static HashSet<string> paid;

    private static string FilePath => Path.Combine(Application.persistentDataPath, "BRCGambling", "unconfirmed_claims.txt");

    /// <summary>
    /// Loaded lazily: the first access reads the file.
    /// </summary>
    private static HashSet<string> Paid
    {
        get
        {
            if (paid == null) Load();
            return paid;
        }
    }

    public static bool IsPaid(string claimId) => Paid.Contains(claimId);

    public static void MarkPaid(string claimId)
    {
        if (Paid.Add(claimId)) Save();
    }

    public static void ConfirmAll()
    {
        if (GamblingPlugin.Instance == null) return;
        // Iterates over a copy because the Confirm coroutines remove IDs from the set.
        foreach (string claimId in Paid.ToArray())
            if (inFlight.Add(claimId))
                GamblingPlugin.Instance.StartCoroutine(Confirm(claimId));
    }

    private static IEnumerator Confirm(string claimId)
    {
        string machineId = SystemInfo.deviceUniqueIdentifier;
        string url = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec?action=confirm&v=2"
            + "&claimId=" + UnityWebRequest.EscapeURL(claimId)
            + "&machineId=" + UnityWebRequest.EscapeURL(machineId);

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = AppGambling.RedeemTimeoutSeconds;
            yield return request.SendWebRequest();
            string raw = request.result == UnityWebRequest.Result.Success ? request.downloadHandler.text : null;
            // Checks the raw response text for substrings rather than parsing it. A reply saying
            // the claim is unknown also drops the ID, which ends retries for it. On any other
            // outcome the ID stays in the file for the next ConfirmAll.
            if (raw != null && (raw.Contains("\"success\":true") || raw.Contains("unknown_claim")))
            {
                if (Paid.Remove(claimId)) Save();
            }
            else
            {
                Debug.LogWarning($"[BRCGambling] Couldn't confirm redeem claim {claimId} yet: {request.error ?? raw}");
            }
        }
        // Runs on both outcomes, so a later ConfirmAll can try the claim again.
        inFlight.Remove(claimId);
    }

    private static void Load()
    {
        paid = new HashSet<string>();
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string id = line.Trim();
                // Blank lines are skipped and duplicates collapse in the set. If reading fails
                // partway, the IDs read so far are kept.
                if (id.Length > 0) paid.Add(id);
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[BRCGambling] Couldn't read unconfirmed claims: {ex.Message}");
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Every save rewrites the whole file from the current set.
            File.WriteAllLines(FilePath, paid.ToArray());
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[BRCGambling] Couldn't save unconfirmed claims: {ex.Message}");
        }
    }
}
