/*
 * Rolls one case, or the multi-open count, as soon as the overlay is created, so results and any
 * new rarest-item record are settled before anything is shown. Open builds a screen-space canvas
 * as its own root object and starts the Run coroutine on this component. Run plays a reel of
 * random rollable effect names for each case in turn and then shows that case's rolled tier and
 * effect. When the last case has been shown, Finish destroys both objects and passes the full list
 * of rolls to the caller's callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BRCGambling
{
    /// <summary>
    /// Rolls the cases when it opens, then runs a reel of item names for each case in turn and
    /// lands on its roll. The canvas is a separate root object, so Finish destroys both it and this
    /// object before handing over the results.
    /// </summary>
    public class CaseOpeningOverlay : MonoBehaviour
    {
        /// <summary>
        /// Root of the separate canvas object, not a child of this component's object, so Finish
        /// destroys it on its own.
        /// </summary>
        private GameObject overlayRoot;
        private TextMeshProUGUI titleText;
        private TextMeshProUGUI reelText;
        private TextMeshProUGUI resultText;

        private bool fast;
        /// <summary>
        /// Filled completely in Open before the coroutine starts; Run only displays these entries
        /// in order.
        /// </summary>
        private List<(RewardTier, EffectDefinition)> rolls;
        private Action<List<(RewardTier, EffectDefinition)>> onDone;

        public static CaseOpeningOverlay Create(MonoBehaviour host, bool fast, Action<RewardTier, EffectDefinition> onDone)
        {
            // A single-case open still goes through the list path, and the callback gets the first
            // and only entry.
            return Open(1, fast, results => onDone?.Invoke(results[0].Item1, results[0].Item2));
        }

        public static CaseOpeningOverlay CreateMulti(MonoBehaviour host, bool fast, Action<List<(RewardTier, EffectDefinition)>> onDone)
        {
            return Open(AppGambling.MultiOpenCount, fast, onDone);
        }

        private static CaseOpeningOverlay Open(int count, bool fast, Action<List<(RewardTier, EffectDefinition)>> onDone)
        {
            GameObject go = new GameObject("CaseOpeningOverlay");
            CaseOpeningOverlay ov = go.AddComponent<CaseOpeningOverlay>();
            ov.fast = fast;
            ov.onDone = onDone;
            ov.rolls = new List<(RewardTier, EffectDefinition)>();
            // Each Roll may update and save the rarest-item record, so this happens even if the
            // animation is never watched.
            for (int i = 0; i < count; i++) ov.rolls.Add(Roll());
            ov.Build();
            ov.StartCoroutine(ov.Run());
            return ov;
        }

        /// <summary>
        /// A tier by the odds, then a random rollable effect of that tier (null when the tier has
        /// none). A roll rarer than the save's rarest is recorded there.
        /// </summary>
        private static (RewardTier, EffectDefinition) Roll()
        {
            RewardTier tier = RollTier();
            // Only entries with Rollable set and the exact tier can come up, so code-only items
            // never appear here.
            List<EffectDefinition> pool = EffectRegistry.All.Values.Where(d => d.Rollable && d.Rarity == tier).ToList();
            // Random.Range with int arguments excludes the upper bound, so each index from 0 to
            // Count-1 is equally likely.
            EffectDefinition def = pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;

            GamblingSaveData save = GamblingSaveData.Instance;
            int rank = GamblingSaveData.GetRarityRank(tier);
            // Strictly greater, so a roll of the same tier as the current record leaves the saved
            // name unchanged; an empty tier, which gives a null def, is never recorded.
            if (def != null && save != null && rank > save.RarestItemRank)
            {
                save.RarestItemRank = rank;
                save.RarestItemRarity = tier.ToString();
                save.RarestItemName = def.DisplayName;
                save.Save();
            }
            return (tier, def);
        }

        /// <summary>
        /// Common 60%, Rare 25%, Epic 10%, Legendary 4%, Mythic 1%. Special is never rolled.
        /// </summary>
        private static RewardTier RollTier()
        {
            // Random.value is in [0, 1], so r is in [0, 100]. The checks are cumulative: 0 to
            // under 1 gives Mythic, 1 to under 5 Legendary (4%), 5 to under 15 Epic, 15 to under
            // 40 Rare, and everything else, including exactly 100, gives Common.
            float r = Random.value * 100f;
            if (r < 1f) return RewardTier.Mythic;
            if (r < 5f) return RewardTier.Legendary;
            if (r < 15f) return RewardTier.Epic;
            if (r < 40f) return RewardTier.Rare;
            return RewardTier.Common;
        }

        private void Build()
        {
            overlayRoot = new GameObject("CaseOpeningCanvas");
            Canvas canvas = overlayRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above overlay canvases with lower orders.
            canvas.sortingOrder = 200;

            CanvasScaler scaler = overlayRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // 0.5 scales by an even blend of the width and height ratios against 1920x1080.
            scaler.matchWidthOrHeight = 0.5f;

            GameObject panel = new GameObject("Panel");
            panel.transform.SetParent(overlayRoot.transform, false);
            RectTransform panelRT = panel.AddComponent<RectTransform>();
            panelRT.anchorMin = new Vector2(0.5f, 0.5f);
            panelRT.anchorMax = new Vector2(0.5f, 0.5f);
            panelRT.pivot = new Vector2(0.5f, 0.5f);
            panelRT.sizeDelta = new Vector2(520, 240);
            panelRT.anchoredPosition = Vector2.zero;
            panel.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.15f, 0.97f);

            // The three lines are placed 15, 85 and 155 units down from the panel's top edge.
            titleText = MakeText(panel.transform, "Title", 20, new Vector2(0, -15), new Color(0.6f, 0.6f, 1f));
            titleText.fontStyle = FontStyles.Bold;
            reelText = MakeText(panel.transform, "Reel", 28, new Vector2(0, -85), Color.white);
            resultText = MakeText(panel.transform, "Result", 22, new Vector2(0, -155), Color.white);
        }

        private TextMeshProUGUI MakeText(Transform parent, string name, float size, Vector2 position, Color color)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rt = obj.AddComponent<RectTransform>();
            // Anchor and pivot sit at the top centre of the parent, so a negative
            // anchoredPosition.y moves the text down from the panel top.
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(480, 50);
            rt.anchoredPosition = position;
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.text = "";
            return text;
        }

        /// <summary>
        /// Per case the reel ticks faster-to-slower, then holds the result: about 3 s for one
        /// case, about 1 s for each of a multi-open, and 0.5 s with Quick Open.
        /// </summary>
        private IEnumerator Run()
        {
            bool multi = rolls.Count > 1;
            // Worked timing for one normal case: 24 steps, each waiting 0.04 + 0.18 × (i/24)²
            // seconds, add up to about 2.31 s, and with the 0.8 s hold that is about 3.1 s. Quick
            // Open takes 6 steps from 0.03 to 0.08 s plus a 0.25 s hold, about 0.51 s.
            int steps = fast ? 6 : multi ? 10 : 24;
            float fastest = fast ? 0.03f : 0.04f;
            float slowest = fast ? 0.08f : multi ? 0.15f : 0.22f;
            float hold = fast ? 0.25f : multi ? 0.4f : 0.8f;

            // The reel is only decoration: names are picked at random from this list and have no
            // link to the roll that is revealed.
            List<EffectDefinition> reel = EffectRegistry.All.Values.Where(d => d.Rollable).ToList();

            for (int c = 0; c < rolls.Count; c++)
            {
                titleText.text = multi ? string.Format("OPENING CASE {0}/{1}", c + 1, rolls.Count) : "OPENING CASE";
                resultText.text = "";

                for (int i = 0; i < steps; i++)
                {
                    reelText.text = reel.Count > 0 ? reel[Random.Range(0, reel.Count)].DisplayName : "???";
                    float t = (float)i / steps;
                    // Squaring t eases the delay, so the early ticks stay near the fastest speed
                    // and the slowdown builds toward the end.
                    yield return new WaitForSeconds(Mathf.Lerp(fastest, slowest, t * t));
                }

                var (tier, def) = rolls[c];
                string name = def != null ? def.DisplayName : "Nothing";
                string label = tier == RewardTier.Mythic ? "* MYTHIC *" : "[" + tier + "]";
                reelText.text = name;
                // The result line uses TextMeshPro rich-text colour tags, with the colour string
                // taken from AppGambling for the tier.
                resultText.text = "<color=" + AppGambling.GetRarityColor(tier) + ">" + label + " " + name + "</color>";
                yield return new WaitForSeconds(hold);
            }

            Finish();
        }

        private void Finish()
        {
            if (overlayRoot != null) Destroy(overlayRoot);
            // Unity's Destroy takes effect after the current update, so the callback below still
            // runs on this component.
            Destroy(gameObject);
            onDone?.Invoke(rolls);
        }
    }
}
