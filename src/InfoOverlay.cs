/*
 * Builds a modal message box in code at runtime: a centred dark panel with an animated title, a
 * divider, a column of body lines and an OK button. Show creates a new object carrying this
 * component, stores the close callback and calls Build. Build frees the cursor and puts the canvas
 * on its own root object, separate from the component's object. Close locks the cursor again, runs
 * the callback, then destroys both objects.
 */
using System;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BRCGambling;

public class InfoOverlay : MonoBehaviour
{
    /// <summary>
    /// The canvas root is not a child of this component's object, so Close has to destroy it
    /// separately.
    /// </summary>
    private GameObject overlayRoot;
    private Action onClose;

    /// <summary>
    /// Returns the live overlay so a caller can close it from code as well as through the OK
    /// button; onClose may be null.
    /// </summary>
    public static InfoOverlay Show(MonoBehaviour host, string title, string[] lines, Action onClose = null)
    {
        GameObject go = new GameObject("InfoOverlay");
        InfoOverlay overlay = go.AddComponent<InfoOverlay>();
        overlay.onClose = onClose;
        overlay.Build(title, lines);
        return overlay;
    }

    private void Build(string title, string[] lines)
    {
        // Shows and unlocks the cursor so the OK button can be clicked. Close always sets it back
        // to hidden and locked, whatever it was before the box opened.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        overlayRoot = new GameObject("InfoCanvas");
        Canvas canvas = overlayRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order draws this canvas above overlay canvases that use a lower order.
        canvas.sortingOrder = 300;

        CanvasScaler scaler = overlayRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales against a 1920x1080 reference, weighting width and height equally, so the fixed
        // 520x420 panel keeps roughly the same share of the screen at any resolution.
        scaler.matchWidthOrHeight = 0.5f;

        // Without a raycaster on the canvas, the EventTrigger on the OK button would get no
        // pointer clicks.
        overlayRoot.AddComponent<GraphicRaycaster>();

        GameObject panelObj = new GameObject("Panel");
        panelObj.transform.SetParent(overlayRoot.transform, false);
        RectTransform panelRT = panelObj.AddComponent<RectTransform>();
        panelRT.anchorMin = new Vector2(0.5f, 0.5f);
        panelRT.anchorMax = new Vector2(0.5f, 0.5f);
        panelRT.pivot = new Vector2(0.5f, 0.5f);
        panelRT.sizeDelta = new Vector2(520, 420);
        panelRT.anchoredPosition = Vector2.zero;
        panelObj.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.15f, 0.97f);
        // Draws a 2-unit lighter blue frame just inside the panel's edges.
        CreateBorder(panelObj.transform, 520, 420, new Color(0.1f, 0.1f, 0.4f));

        GameObject titleObj = new GameObject("Title");
        titleObj.transform.SetParent(panelObj.transform, false);
        RectTransform titleRT = titleObj.AddComponent<RectTransform>();
        titleRT.anchorMin = new Vector2(0.5f, 1f);
        titleRT.anchorMax = new Vector2(0.5f, 1f);
        titleRT.pivot = new Vector2(0.5f, 1f);
        titleRT.sizeDelta = new Vector2(480, 40);
        titleRT.anchoredPosition = new Vector2(0, -15);
        TextMeshProUGUI titleTmp = titleObj.AddComponent<TextMeshProUGUI>();
        titleTmp.fontSize = 20;
        titleTmp.fontStyle = FontStyles.Bold;
        titleTmp.alignment = TextAlignmentOptions.Center;
        // StartCoroutine runs the sweep up to its first yield straight away, so the title text is
        // filled in before Build returns. It then keeps animating for as long as the title stays
        // active.
        StartCoroutine(SweepLightText(titleTmp, title, new Color(0.15f, 0.15f, 0.6f), new Color(0.6f, 0.6f, 1f)));

        GameObject dividerObj = new GameObject("Divider");
        dividerObj.transform.SetParent(panelObj.transform, false);
        RectTransform divRT = dividerObj.AddComponent<RectTransform>();
        divRT.anchorMin = new Vector2(0.5f, 1f);
        divRT.anchorMax = new Vector2(0.5f, 1f);
        divRT.pivot = new Vector2(0.5f, 0.5f);
        divRT.sizeDelta = new Vector2(480, 1);
        divRT.anchoredPosition = new Vector2(0, -60);
        dividerObj.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.5f);

        float y = -75f;
        float lineH = 28f;
        for (int i = 0; i < lines.Length; i++)
        {
            GameObject lineObj = new GameObject($"Line_{i}");
            lineObj.transform.SetParent(panelObj.transform, false);
            RectTransform lineRT = lineObj.AddComponent<RectTransform>();
            lineRT.anchorMin = new Vector2(0.5f, 1f);
            lineRT.anchorMax = new Vector2(0.5f, 1f);
            lineRT.pivot = new Vector2(0.5f, 1f);
            lineRT.sizeDelta = new Vector2(460, lineH);
            lineRT.anchoredPosition = new Vector2(0, y - i * lineH);
            TextMeshProUGUI t = lineObj.AddComponent<TextMeshProUGUI>();
            t.text = lines[i];
            t.fontSize = 14;
            t.color = new Color(0.85f, 0.85f, 0.85f);
            t.alignment = TextAlignmentOptions.Left;
            t.enableWordWrapping = true;
        }

        GameObject closeObj = new GameObject("CloseBtn");
        closeObj.transform.SetParent(panelObj.transform, false);
        RectTransform closeRT = closeObj.AddComponent<RectTransform>();
        closeRT.anchorMin = new Vector2(0.5f, 0f);
        closeRT.anchorMax = new Vector2(0.5f, 0f);
        closeRT.pivot = new Vector2(0.5f, 0f);
        closeRT.sizeDelta = new Vector2(160, 38);
        closeRT.anchoredPosition = new Vector2(0, 15);
        closeObj.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.3f);

        GameObject labelObj = new GameObject("Label");
        labelObj.transform.SetParent(closeObj.transform, false);
        RectTransform labelRT = labelObj.AddComponent<RectTransform>();
        labelRT.anchorMin = Vector2.zero;
        labelRT.anchorMax = Vector2.one;
        // Zero offsets with full-range anchors stretch the label over the whole button.
        labelRT.offsetMin = labelRT.offsetMax = Vector2.zero;
        TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
        label.text = "[ OK ]";
        label.fontSize = 16;
        label.fontStyle = FontStyles.Bold;
        label.color = new Color(0.4f, 0.8f, 0.4f);
        label.alignment = TextAlignmentOptions.Center;

        // A PointerClick EventTrigger on a plain Image stands in for a Button component; any click
        // on it calls Close.
        EventTrigger trigger = closeObj.AddComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerClick;
        entry.callback.AddListener(_ => Close());
        trigger.triggers.Add(entry);
    }

    /// <summary>
    /// Rebuilds the title as rich text on each step. The lit character uses lightColor, its
    /// neighbours one and two places away are blended 55% and 85% of the way toward baseColor, and
    /// every other character uses baseColor. The light position runs from -3 up to len+2 over len+6
    /// steps, so it enters and leaves off the text. For a 5-character title, lightPos cycles from
    /// -3 to 7 over 11 steps.
    /// </summary>
    private IEnumerator SweepLightText(TextMeshProUGUI tmp, string text, Color baseColor, Color lightColor, float speed = 0.07f)
    {
        int len = text.Length;
        int frame = 0;
        int totalFrames = len + 6;
        // The loop ends once the text object is destroyed or deactivated, which is what happens
        // after Close.
        while (tmp != null && tmp.gameObject.activeInHierarchy)
        {
            StringBuilder sb = new StringBuilder();
            int lightPos = (frame % totalFrames) - 3;
            for (int i = 0; i < len; i++)
            {
                // Spaces get no colour tag but still use up an index, so the light pauses on them.
                if (text[i] == ' ') { sb.Append(' '); continue; }
                int dist = Mathf.Abs(i - lightPos);
                Color c = dist == 0 ? lightColor : dist == 1 ? Color.Lerp(lightColor, baseColor, 0.55f) : dist == 2 ? Color.Lerp(lightColor, baseColor, 0.85f) : baseColor;
                sb.Append($"<color=#{ColorUtility.ToHtmlStringRGB(c)}>{text[i]}</color>");
            }
            tmp.text = sb.ToString();
            frame++;
            // speed is the number of seconds per step. At the default 0.07 s, a 20-character title
            // (26 steps) takes about 1.8 s per sweep.
            yield return new WaitForSeconds(speed);
        }
    }

    /// <summary>
    /// Each tuple anchors a strip along one edge (top, bottom, left, right) and uses offsets to
    /// make it 2 units thick, measured inward.
    /// </summary>
    private void CreateBorder(Transform parent, float w, float h, Color color)
    {
        var defs = new (Vector2 ancMin, Vector2 ancMax, Vector2 offMin, Vector2 offMax)[]
        {
            (new Vector2(0,1), new Vector2(1,1), new Vector2(0,-2), new Vector2(0,0)),
            (new Vector2(0,0), new Vector2(1,0), new Vector2(0,0), new Vector2(0,2)),
            (new Vector2(0,0), new Vector2(0,1), new Vector2(0,0), new Vector2(2,0)),
            (new Vector2(1,0), new Vector2(1,1), new Vector2(-2,0), new Vector2(0,0))
        };
        foreach (var (ancMin, ancMax, offMin, offMax) in defs)
        {
            GameObject bObj = new GameObject("Border");
            bObj.transform.SetParent(parent, false);
            RectTransform brt = bObj.AddComponent<RectTransform>();
            brt.anchorMin = ancMin;
            brt.anchorMax = ancMax;
            brt.offsetMin = offMin;
            brt.offsetMax = offMax;
            bObj.AddComponent<Image>().color = color;
        }
    }

    public void Close()
    {
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        // The callback runs before anything is destroyed, so it can still touch this overlay.
        onClose?.Invoke();
        if (overlayRoot != null) Destroy(overlayRoot);
        Destroy(gameObject);
    }
}
