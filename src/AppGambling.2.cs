/*
 * Drives a phone app built on one scroll view that is torn down and rebuilt for every screen: a
 * main menu branches into case opening, an effect inventory, blackjack, wager-race lobbies, code
 * redemption and a stats page. Each Show method clears the buttons, sets currentScreen and wires
 * button handlers that call the next Show method, so navigation is a chain of rebuilds rather than
 * a stack; RestoreIndex puts the cursor back after a rebuild. REP lives in GamblingManager and is
 * taken up front when a case is opened or a blackjack hand is dealt, then credited once the
 * outcome is known, in code reached from an overlay's completion callback. Owned and equipped
 * effects, counters and stats go through GamblingSaveData.Instance. Wager lobby state comes from
 * WagerLobbyManager, and the WagerSync callbacks set in OnAppInit redraw or replace the screen
 * when that state changes.
 */
using CommonAPI.Phone;
using BombRushMP.Common;
using BombRushMP.Plugin;
using BombRushMP.Mono.Runtime;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace BRCGambling
{
    /// <summary>
    /// Registered with the phone as a custom app; OnAppInit stores the live instance in the static
    /// Instance so static callers such as RefreshRepDisplay can reach its current REP label.
    /// </summary>
    public class AppGambling : CustomApp
    {
        /// <summary>
        /// Screen identifiers written to currentScreen on every rebuild. In this class only the
        /// lobby-update callback reads it, to redraw the wager main or lobby screen when the user
        /// is on one of them and to leave every other screen alone.
        /// </summary>
        private enum AppScreen { MainMenu, CaseOpening, Inventory, ItemConfirm, Result, BlackjackBet, BlackjackGame, BlackjackResult, WagerMain, WagerLobby, Stats }
        /// <summary>
        /// Cursor positions remembered across rebuilds: savedInventoryIndex is the row picked in a
        /// rarity list, savedBlackjackBetIndex is the bet-screen row at DEAL and is restored after
        /// the round, and savedWagerLobbyIndex keeps the cursor on the same lobby button after an
        /// action redraws the lobby.
        /// </summary>
        private int savedInventoryIndex = 0;
        private int savedBlackjackBetIndex = 0;
        private int savedWagerLobbyIndex = 0;
        /// <summary>
        /// Current blackjack stake, kept between rounds; it starts at MinBet and is clamped to
        /// MinBet..min(MaxBet, REP) each time the bet screen is drawn.
        /// </summary>
        private int currentBet = 60;
        /// <summary>
        /// True while a blackjack overlay animation runs; the Hit and Stand handlers return at once
        /// while it is set, so a second press cannot change the game mid-animation.
        /// </summary>
        private bool blackjackAnimating = false;
        /// <summary>
        /// Toggled on the case screen and passed to the overlays as their fast flag; it also hides
        /// the per-item sold breakdown after a multi open. It is held only on this instance.
        /// </summary>
        private bool quickOpenEnabled = false;

        /// <summary>
        /// The REP label last built by the main menu or the case screen; RefreshRepDisplay rewrites
        /// its text in place so REP changes show without a rebuild.
        /// </summary>
        private PhoneButton repDisplayButton;
        public static AppGambling Instance;

        private BlackjackGame currentBlackjackGame;
        private BlackjackOverlay currentBlackjackOverlay;
        private AppScreen currentScreen = AppScreen.MainMenu;

        /// <summary>
        /// Blackjack bet bounds: the +/- buttons move the bet by BetIncrement, and every path that
        /// sets currentBet keeps it within MinBet..MaxBet, further capped by the player's REP.
        /// </summary>
        private const int BetIncrement = 20;
        private const int MinBet = 60;
        private const int MaxBet = 50000;
        private EffectDefinition currentConfirmDef;

        /// <summary>
        /// Hex colours for TextMeshPro color tags. Some are reused for other meanings:
        /// COLOR_NEGATIVE also colours Epic items and COLOR_INVENTORY colours Rare items in
        /// GetRarityColor.
        /// </summary>
        private const string COLOR_HEADER = "#1A1A4E";
        private const string COLOR_DIVIDER = "#2A2A6E";
        private const string COLOR_REP = "#FFD700";
        private const string COLOR_POSITIVE = "#44FF44";
        private const string COLOR_NEGATIVE = "#FF4444";
        private const string COLOR_WAGER = "#FF8800";
        private const string COLOR_CASE = "#88CCFF";
        private const string COLOR_INVENTORY = "#CC44FF";
        private const string COLOR_BLACKJACK = "#44FF44";
        private const string COLOR_DESC = "#888888";
        private const string COLOR_REDEEM = "#FFD700";
        /// <summary>
        /// Number of cases bought by one multi open; MultiOpenCost and the TotalCasesOpened counter
        /// both use it, e.g. if SpinCost were 100 a multi open would cost 1000 REP.
        /// </summary>
        private const int MultiOpenCount = 10;

        /// <summary>
        /// Registers the app type with the phone under the label shown on its icon; the phone
        /// cannot list or open the app until this has run.
        /// </summary>
        public static void Initialize()
        {
            PhoneAPI.RegisterApp<AppGambling>("Gambling!", GamblingPlugin.AppIcon);
        }

        public override void OnAppInit()
        {
            // Instance is set before anything else so static code such as RefreshRepDisplay can
            // find this app.
            Instance = this;
            base.OnAppInit();
            CreateTitleBar("Monkey Casino", GamblingPlugin.AppIcon, 80f);
            // The scroll view is created before any Show method runs, since every screen adds its
            // buttons to it.
            ScrollView = PhoneScrollView.Create(this, 275f, 1600f);
            // The WagerSync hooks are single delegates, so assigning them here replaces any
            // earlier handler. A lobby update redraws only when the user is on a wager screen;
            // elsewhere the change is picked up the next time a wager screen is opened.
            WagerSync.OnLobbyUpdated = () =>
            {
                if (currentScreen == AppScreen.WagerLobby) ShowWagerLobby(); else if (currentScreen == AppScreen.WagerMain) ShowWagerMain();
            };
            // After a kick the screen is built here directly, and currentScreen is set to
            // WagerMain so the next lobby update redraws the normal wager screen over this notice.
            WagerSync.OnKicked = () =>
            {
                currentScreen = AppScreen.WagerMain;
                ScrollView.RemoveAllButtons();
                var backButton = PhoneUIUtility.CreateSimpleButton("Back");
                backButton.OnConfirm += () => ShowMainMenu();
                ScrollView.AddButton(backButton);
                AddHeader("Wager Race");
                AddDescription("You were kicked from the wager lobby.");
                AddDescription("Host a new lobby or join another one.");
            };
            // The resolve result replaces whatever screen is open, because ShowWagerResult clears
            // the scroll view itself.
            WagerSync.OnResolve = (winnerId, repChange, winnerName) => ShowWagerResult(winnerId, repChange, winnerName);
            ShowMainMenu();
        }

        /// <summary>
        /// Headers and dividers are plain buttons with coloured "── text ──" labels and no handler
        /// attached, but they still take a cursor slot, which is why screens derive button indexes
        /// from ScrollView.Buttons.Count.
        /// </summary>
        private void AddHeader(string text)
        {
            var header = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_HEADER}>── {text} ──</color>");
            ScrollView.AddButton(header);
        }

        private void AddDivider(string text)
        {
            var divider = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_DIVIDER}>── {text} ──</color>");
            ScrollView.AddButton(divider);
        }

        /// <summary>
        /// Description rows can run past one line: word wrapping is turned on, ForceMeshUpdate
        /// makes TextMeshPro lay out the text now so preferredHeight reflects the wrapped text, and
        /// the row height is set to that height plus 16 units of padding.
        /// </summary>
        private void AddDescription(string text)
        {
            var desc = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_DESC}>{text}</color>");
            var descText = desc.GetComponentInChildren<TextMeshProUGUI>();
            if (descText != null)
            {
                descText.enableWordWrapping = true;
                descText.ForceMeshUpdate();
                var rt = desc.GetComponent<RectTransform>();
                if (rt != null) rt.sizeDelta = new Vector2(rt.sizeDelta.x, descText.preferredHeight + 16f);
            }
            ScrollView.AddButton(desc);
        }

        /// <summary>
        /// Places the cursor after a rebuild. The index is clamped to the current button count, so
        /// an index saved on a longer screen lands on the last row, e.g. index 9 on a 4-button
        /// screen selects row 3; UpdateButtons then applies the selection.
        /// </summary>
        private void RestoreIndex(int index)
        {
            ScrollView.SelectedIndex = Mathf.Clamp(index, 0, ScrollView.Buttons.Count - 1);
            ScrollView.UpdateButtons();
        }

        private void ShowMainMenu()
        {
            currentScreen = AppScreen.MainMenu;
            ScrollView.RemoveAllButtons();
            // Integer division gives whole cases affordable, e.g. 250 REP with a SpinCost of 100
            // shows 2 cases.
            int availableCases = GamblingManager.Rep / GamblingManager.SpinCost;
            repDisplayButton = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_REP}>REP: {GamblingManager.Rep} ({availableCases} cases)</color>");
            ScrollView.AddButton(repDisplayButton);

            var caseBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_CASE}>Open Spray Case</color>");
            caseBtn.OnConfirm += () => ShowCaseOpening(false);
            ScrollView.AddButton(caseBtn);

            var inventoryBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_INVENTORY}>Inventory</color>");
            inventoryBtn.OnConfirm += () => ShowInventory();
            ScrollView.AddButton(inventoryBtn);

            var blackjackBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_BLACKJACK}>Blackjack</color>");
            blackjackBtn.OnConfirm += () => ShowBlackjackBet();
            ScrollView.AddButton(blackjackBtn);

            var wagerBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_WAGER}>Wager Race</color>");
            wagerBtn.OnConfirm += () => ShowWagerMain();
            ScrollView.AddButton(wagerBtn);

            var redeemBtn = PhoneUIUtility.CreateSimpleButton($"<color=#FFD700>Redeem Code</color>");
            redeemBtn.OnConfirm += () =>
            {
                // The dialog's validator accepts any non-empty entry; the text is trimmed before
                // RedeemCodeCoroutine sends it, and cancelling does nothing.
                TextInput.Instance.ShowOkCancel(
                    text => StartCoroutine(RedeemCodeCoroutine(text.Trim())),
                    text => { },
                    text => text.Length > 0,
                    "Enter your redemption code.",
                    30, "AMT-XXXXX-XXXXX", "");
            };
            ScrollView.AddButton(redeemBtn);

            var statsBtn = PhoneUIUtility.CreateSimpleButton($"<color=#888888>Stats</color>");
            statsBtn.OnConfirm += () => ShowStats();
            ScrollView.AddButton(statsBtn);

            // Row 0 is the REP label, so index 1 puts the cursor on Open Spray Case.
            RestoreIndex(1);
        }


        /// <summary>
        /// Cost of one multi open: MultiOpenCount times the single SpinCost, with no discount.
        /// </summary>
        private static int MultiOpenCost => GamblingManager.SpinCost * MultiOpenCount;

        /// <summary>
        /// Rebuilds the case-purchase screen. Each open button is added only when REP covers its
        /// cost, and singleIndex and multiIndex record where each landed (Back is row 0, so single
        /// is row 1 and multi row 2 when both show) for the final cursor placement. selectMulti is
        /// true when backing out of a multi-open result, so the cursor returns to the multi button;
        /// with neither affordable the cursor is left where RemoveAllButtons put it.
        /// </summary>
        private void ShowCaseOpening(bool selectMulti = false)
        {
            currentScreen = AppScreen.CaseOpening;
            ScrollView.RemoveAllButtons();

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backButton);

            int singleIndex = -1;
            int multiIndex = -1;

            // Single open button
            if (GamblingManager.Rep >= GamblingManager.SpinCost)
            {
                // Reading the count before AddButton gives the new button's position.
                singleIndex = ScrollView.Buttons.Count;
                var singleOpenBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_CASE}>Open Case ({GamblingManager.SpinCost} REP)</color>");
                singleOpenBtn.OnConfirm += () => OpenSingleCase();
                ScrollView.AddButton(singleOpenBtn);
            }
            else
            {
                var notEnough = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_NEGATIVE}>Not enough REP, boss up and get some.</color>");
                ScrollView.AddButton(notEnough);
            }

            // Multi open button
            if (GamblingManager.Rep >= MultiOpenCost)
            {
                multiIndex = ScrollView.Buttons.Count;
                var multiOpenBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_CASE}>Open x{MultiOpenCount} Cases ({MultiOpenCost} REP)</color>");
                multiOpenBtn.OnConfirm += () => OpenMultiCase();
                ScrollView.AddButton(multiOpenBtn);
            }

            // Quick Open toggle
            var quickOpenBtn = PhoneUIUtility.CreateSimpleButton(quickOpenEnabled ? $"<color=#44FF44>Quick Open: ON</color>" : $"<color={COLOR_DESC}>Quick Open: OFF</color>");
            // Toggling redraws the whole screen, which moves the cursor onto an open button; the
            // saved index is restored afterwards so the cursor stays on the toggle.
            quickOpenBtn.OnConfirm += () =>
            {
                int idx = ScrollView.SelectedIndex;
                quickOpenEnabled = !quickOpenEnabled;
                ShowCaseOpening();
                RestoreIndex(idx);
            };
            ScrollView.AddButton(quickOpenBtn);

            // REP display
            int availableCases = GamblingManager.Rep / GamblingManager.SpinCost;
            // Rebuilt here as well, so repDisplayButton points at this screen's label and
            // RefreshRepDisplay updates it while the case screen is open.
            repDisplayButton = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_REP}>REP: {GamblingManager.Rep} ({availableCases} cases)</color>");
            ScrollView.AddButton(repDisplayButton);

            // The text follows the toggle; duplicates are sold in ShowCaseResults whether Quick
            // Open is on or off.
            AddDescription(quickOpenEnabled ? "Quick Open: fast spins, duplicates are sold automatically." : "Duplicates are sold automatically.");

            // Default cursor
            if (selectMulti && multiIndex >= 0)
                RestoreIndex(multiIndex);
            else if (singleIndex >= 0)
                RestoreIndex(singleIndex);
        }

        /// <summary>
        /// Re-checks REP because the "again" button on the results screen also calls this, and REP
        /// may have changed since that screen was drawn. The cost is deducted here; REP from sold
        /// duplicates is credited later in ShowCaseResults.
        /// </summary>
        private void OpenSingleCase()
        {
            if (GamblingManager.Rep < GamblingManager.SpinCost) return;
            GamblingManager.Rep -= GamblingManager.SpinCost;
            ShowOpeningLabel("Opening...");
            StartCoroutine(LaunchOverlay(quickOpenEnabled));
        }

        /// <summary>
        /// Same flow as OpenSingleCase for a batch: one deduction of MultiOpenCost and one multi
        /// overlay rather than MultiOpenCount single ones.
        /// </summary>
        private void OpenMultiCase()
        {
            if (GamblingManager.Rep < MultiOpenCost) return;
            GamblingManager.Rep -= MultiOpenCost;
            ShowOpeningLabel($"Opening {MultiOpenCount} cases...");
            StartCoroutine(LaunchMultiOverlay(quickOpenEnabled));
        }

        /// <summary>
        /// Replaces the screen with one label while the overlay is set up, so the open buttons
        /// cannot be pressed again during the spin.
        /// </summary>
        private void ShowOpeningLabel(string text)
        {
            ScrollView.RemoveAllButtons();
            ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(text));
        }

        /// <summary>
        /// Counts the case as opened before the animation, then waits one frame before creating the
        /// overlay, so the overlay is built after the label swap. The overlay returns one tier and
        /// effect, wrapped in a one-item list so single and multi opens share ShowCaseResults.
        /// </summary>
        private System.Collections.IEnumerator LaunchOverlay(bool fast = false)
        {
            GamblingSaveData.Instance.TotalCasesOpened++;
            yield return null;
            CaseOpeningOverlay.Create(this, fast, (result, effect) =>
            {
                ShowCaseResults(new List<(RewardTier tier, EffectDefinition def)> { (result, effect) }, false);
            });
        }

        /// <summary>
        /// Adds all MultiOpenCount cases to the counter at once and passes the overlay's whole
        /// result list to ShowCaseResults with multi set.
        /// </summary>
        private System.Collections.IEnumerator LaunchMultiOverlay(bool fast = false)
        {
            GamblingSaveData.Instance.TotalCasesOpened += MultiOpenCount;
            yield return null;
            CaseOpeningOverlay.CreateMulti(this, fast, (results) =>
            {
                ShowCaseResults(results, true);
            });
        }

        /// <summary>
        /// Turns overlay results into inventory changes and the results screen: items are split
        /// into new and duplicate, new ones are saved, duplicates are sold at once for REP, and the
        /// screen then lists new items and sold items and, for a single Epic-or-better roll, posts
        /// a chat line.
        /// </summary>
        private void ShowCaseResults(List<(RewardTier tier, EffectDefinition def)> results, bool multi)
        {
            currentScreen = AppScreen.Result;
            ScrollView.RemoveAllButtons();

            // Separate new items from duplicates
            var newItems = new List<EffectDefinition>();
            // An item is a duplicate if it is already owned or an earlier result in the same batch
            // was new, e.g. a batch with two copies of an unowned effect saves the first and sells
            // the second. Results with no effect are skipped entirely.
            var dupes = new List<EffectDefinition>();
            foreach (var (_, effect) in results)
            {
                if (effect == null) continue;
                bool isDupe = GamblingSaveData.Instance.OwnedEffectIds.Contains(effect.Id) || newItems.Any(e => e.Id == effect.Id);
                if (isDupe) dupes.Add(effect);
                else newItems.Add(effect);
            }

            // Save only truly new items
            foreach (var def in newItems)
                GamblingSaveData.Instance.AddEffect(def.Id);

            // Sell duplicates
            int totalSold = dupes.Sum(d => GamblingManager.GetSellValue(d.Rarity));
            // Sell values are summed per duplicate copy, so three Rare duplicates pay three Rare
            // sell values; totalSold is also the figure shown in the summary lines below.
            if (totalSold > 0) GamblingManager.Rep += totalSold;

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            // Back returns to the case screen with the cursor on the same kind of open button that
            // produced these results.
            backButton.OnConfirm += () => ShowCaseOpening(multi);
            ScrollView.AddButton(backButton);

            // Open again button
            int openCost = multi ? MultiOpenCost : GamblingManager.SpinCost;
            // The again button appears only if REP after the duplicate sale covers the same kind
            // of open; its handler still re-checks the cost.
            if (GamblingManager.Rep >= openCost)
            {
                string againLabel = multi ? $"Open x{MultiOpenCount} again ({openCost} REP)" : $"Open again ({openCost} REP)";
                var againBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_CASE}>{againLabel}</color>");
                againBtn.OnConfirm += () =>
                {
                    if (multi) OpenMultiCase(); else OpenSingleCase();
                };
                ScrollView.AddButton(againBtn);
            }

            // Show new items — highest rarity first
            foreach (var def in newItems.OrderByDescending(i => GamblingSaveData.GetRarityRank(i.Rarity)))
            {
                // New items are ordered by GetRarityRank descending, so the best pull is listed
                // first.
                ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton($"<color={COLOR_POSITIVE}>NEW!</color> {FormatItem(def)}"));
            }

            if (!multi)
            {
                // A single open carries one result, so at most one duplicate line is needed; a new
                // item was already listed above.
                if (dupes.Count == 1)
                {
                    ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                        $"{FormatItem(dupes[0])} <color=#888888>duplicate, sold for</color> <color={COLOR_REP}>+{totalSold} REP</color>"));
                }
            }
            else
            {
                // In a multi open an all-duplicate batch gets an explicit note, and the sold
                // summary counts every duplicate copy.
                if (newItems.Count == 0)
                    ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton($"<color={COLOR_DESC}>No new items this time.</color>"));

                if (dupes.Count > 0)
                {
                    ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                        $"{dupes.Count} duplicate{(dupes.Count > 1 ? "s" : "")} sold for " +
                        $"<color={COLOR_REP}>+{totalSold} REP</color>"));

                    // With Quick Open off, duplicates are grouped by effect Id, listed highest
                    // rarity first and then by name; each row pays sell value times copies, e.g.
                    // two copies of one Epic show x2 and twice the Epic sell value.
                    if (!quickOpenEnabled)
                    {
                        AddDivider("Sold");
                        var grouped = dupes.GroupBy(d => d.Id)
                            .Select(g => new { Def = g.First(), Count = g.Count() })
                            .OrderByDescending(g => GamblingSaveData.GetRarityRank(g.Def.Rarity))
                            .ThenBy(g => g.Def.DisplayName);
                        foreach (var g in grouped)
                        {
                            int pay = GamblingManager.GetSellValue(g.Def.Rarity) * g.Count;
                            string x = g.Count > 1 ? $" x{g.Count}" : "";
                            ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                                $"{FormatItem(g.Def)}{x} <color={COLOR_DESC}>(+{pay} REP)</color>"));
                        }
                    }
                }
            }

            // Chat messages for single opens
            if (!multi && results.Count > 0)
            {
                // The announcement uses the tier the overlay reported, not the effect's Rarity,
                // and only for single opens; it is posted only when the chat UI exists and the
                // ShowChatMessages setting is on. A missing effect is named "Unknown Item".
                var (tier, def) = results[0];
                if (tier == RewardTier.Epic || tier == RewardTier.Legendary || tier == RewardTier.Mythic)
                {
                    string itemName = def?.DisplayName ?? "Unknown Item";
                    string msg = tier switch
                    {
                        RewardTier.Mythic => $"<color=white>- MYTHIC - {itemName} has been unboxed!</color>",
                        RewardTier.Legendary => $"You opened a <color=yellow>LEGENDARY {itemName}</color>",
                        _ => $"You opened a <color=red>EPIC {itemName}</color>"
                    };
                    ChatUI chat = ChatUI.Instance;
                    if (chat != null && GamblingPlugin.ShowChatMessages.Value)
                        chat.AddMessage(msg);
                }
            }
        }

        /// <summary>
        /// Mythic items get a starred label; every other tier shows its enum name in brackets, e.g.
        /// "[Rare] Name", all inside the rarity's colour.
        /// </summary>
        private string FormatItem(EffectDefinition def)
        {
            string label = def.Rarity == RewardTier.Mythic ? "* MYTHIC *" : $"[{def.Rarity}]";
            return $"<color={GetRarityColor(def.Rarity)}>{label} {def.DisplayName}</color>";
        }

        /// <summary>
        /// Maps a tier to a hex colour; Mythic and any tier not listed come out white.
        /// </summary>
        private string GetRarityColor(RewardTier rarity) => rarity switch
        {
            RewardTier.Legendary => "#FFD700",
            RewardTier.Epic => COLOR_NEGATIVE,
            RewardTier.Rare => COLOR_INVENTORY,
            RewardTier.Common => "#4488FF",
            RewardTier.Mythic => "#FFFFFF",
            RewardTier.Special => "#44FF88",
            _ => "#FFFFFF",
        };

        /// <summary>
        /// Builds the inventory overview: an equipped counter, then one button per rarity that has
        /// at least one owned item, ordered Special, Mythic, Legendary, Epic, Rare, Common. Ids
        /// EffectRegistry cannot resolve are left out of every count here.
        /// </summary>
        private void ShowInventory()
        {
            currentScreen = AppScreen.Inventory;
            ScrollView.RemoveAllButtons();

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backButton);

            AddHeader("Inventory");

            // Count only non-passive equipped effects toward the 5 limit
            int activeEquippedCount = GamblingSaveData.Instance.EquippedEffectIds
                .Select(id => EffectRegistry.Get(id))
                .Where(d => d != null && !d.IsPassive)
                .Count();
            // Passive effects do not count toward the limit of five, matching the canEquip check
            // in ShowItemConfirm.
            ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton($"Equipped: {activeEquippedCount}/{5}"));

            // With nothing owned the screen stops after the description, so no rarity buttons are
            // built.
            if (GamblingSaveData.Instance.OwnedEffectIds.Count == 0)
            {
                AddDescription("No items owned yet. Open a case!");
                return;
            }

            int commonCount = 0, rareCount = 0, epicCount = 0, legendaryCount = 0, mythicCount = 0, specialCount = 0;
            foreach (string id in GamblingSaveData.Instance.OwnedEffectIds)
            {
                var d = EffectRegistry.Get(id);
                if (d == null) continue;
                switch (d.Rarity)
                {
                    case RewardTier.Common:    commonCount++;    break;
                    case RewardTier.Rare:      rareCount++;      break;
                    case RewardTier.Epic:      epicCount++;      break;
                    case RewardTier.Legendary: legendaryCount++; break;
                    case RewardTier.Mythic:    mythicCount++;    break;
                    case RewardTier.Special:   specialCount++;   break;
                }
            }

            AddDivider("Browse by Rarity");

            if (specialCount > 0)
            {
                var btn = PhoneUIUtility.CreateSimpleButton(
                    $"<color=#44FF88>[Special] — {specialCount} item{(specialCount > 1 ? "s" : "")}</color>");
                btn.OnConfirm += () => ShowInventoryRarity(RewardTier.Special);
                ScrollView.AddButton(btn);
            }

            if (mythicCount > 0)
            {
                var btn = PhoneUIUtility.CreateSimpleButton(
                    $"<color=#FFFFFF>[Mythic] — {mythicCount} item{(mythicCount > 1 ? "s" : "")}</color>");
                btn.OnConfirm += () => ShowInventoryRarity(RewardTier.Mythic);
                ScrollView.AddButton(btn);
            }

            // Legendary and the tiers below also show how many of that tier are equipped; Special
            // and Mythic rows do not. This count includes passive effects, unlike the counter at
            // the top.
            if (legendaryCount > 0)
            {
                int equippedLegendary = GamblingSaveData.Instance.EquippedEffectIds
                    .Select(id => EffectRegistry.Get(id))
                    .Where(d => d != null && d.Rarity == RewardTier.Legendary)
                    .Count();
                string eqSuffix = equippedLegendary > 0
                    ? $" <color=#44FF44>({equippedLegendary} equipped)</color>" : "";
                var btn = PhoneUIUtility.CreateSimpleButton(
                    $"<color=#FFD700>[Legendary] — {legendaryCount} item{(legendaryCount > 1 ? "s" : "")}</color>{eqSuffix}");
                btn.OnConfirm += () => ShowInventoryRarity(RewardTier.Legendary);
                ScrollView.AddButton(btn);
            }

            if (epicCount > 0)
            {
                int equippedEpic = GamblingSaveData.Instance.EquippedEffectIds
                    .Select(id => EffectRegistry.Get(id))
                    .Where(d => d != null && d.Rarity == RewardTier.Epic)
                    .Count();
                string eqSuffix = equippedEpic > 0
                    ? $" <color=#44FF44>({equippedEpic} equipped)</color>" : "";
                var btn = PhoneUIUtility.CreateSimpleButton(
                    $"<color={COLOR_NEGATIVE}>[Epic] — {epicCount} item{(epicCount > 1 ? "s" : "")}</color>{eqSuffix}");
                btn.OnConfirm += () => ShowInventoryRarity(RewardTier.Epic);
                ScrollView.AddButton(btn);
            }

            if (rareCount > 0)
            {
                int equippedRare = GamblingSaveData.Instance.EquippedEffectIds
                    .Select(id => EffectRegistry.Get(id))
                    .Where(d => d != null && d.Rarity == RewardTier.Rare)
                    .Count();
                string eqSuffix = equippedRare > 0
                    ? $" <color=#44FF44>({equippedRare} equipped)</color>" : "";
                var btn = PhoneUIUtility.CreateSimpleButton(
                    $"<color={COLOR_INVENTORY}>[Rare] — {rareCount} item{(rareCount > 1 ? "s" : "")}</color>{eqSuffix}");
                btn.OnConfirm += () => ShowInventoryRarity(RewardTier.Rare);
                ScrollView.AddButton(btn);
            }

            if (commonCount > 0)
            {
                int equippedCommon = GamblingSaveData.Instance.EquippedEffectIds
                    .Select(id => EffectRegistry.Get(id))
                    .Where(d => d != null && d.Rarity == RewardTier.Common)
                    .Count();
                string eqSuffix = equippedCommon > 0
                    ? $" <color=#44FF44>({equippedCommon} equipped)</color>" : "";
                var btn = PhoneUIUtility.CreateSimpleButton(
                    $"<color=#4488FF>[Common] — {commonCount} item{(commonCount > 1 ? "s" : "")}</color>{eqSuffix}");
                btn.OnConfirm += () => ShowInventoryRarity(RewardTier.Common);
                ScrollView.AddButton(btn);
            }
        }

        /// <summary>
        /// Lists owned effects of one rarity sorted by display name, tagged as new, equipped and
        /// with their trigger. Selecting one remembers its row so the item screen's Back can return
        /// the cursor there; each handler captures its own def, so every button opens its own item.
        /// </summary>
        private void ShowInventoryRarity(RewardTier rarity)
        {
            currentScreen = AppScreen.Inventory;
            ScrollView.RemoveAllButtons();

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => ShowInventory();
            ScrollView.AddButton(backButton);

            string color = GetRarityColor(rarity);
            AddHeader($"{rarity} Effects");

            // Ids are resolved through EffectRegistry; unresolvable ids and other tiers are
            // filtered out before sorting.
            var items = GamblingSaveData.Instance.OwnedEffectIds
                .Select(id => EffectRegistry.Get(id))
                .Where(def => def != null && def.Rarity == rarity)
                .OrderBy(def => def.DisplayName);

            foreach (var def in items)
            {
                string equippedSuffix = GamblingSaveData.Instance.IsEquipped(def.Id) ? " <color=#44FF44>(Equipped)</color>" : "";
                string triggerDesc = GetTriggerDescription(def.Trigger);
                // The NEW tag comes from the definition's IsNew flag, not from anything in the
                // save data.
                string newTag = def.IsNew ? " <color=#8B8000>[NEW]</color>" : "";
                string label = $"<color={color}>{def.DisplayName}</color>{newTag}{equippedSuffix} <color={COLOR_DESC}>{triggerDesc}</color>";
                var btn = PhoneUIUtility.CreateSimpleButton(label);
                btn.OnConfirm += () =>
                {
                    savedInventoryIndex = ScrollView.SelectedIndex;
                    ShowItemConfirm(def);
                };
                ScrollView.AddButton(btn);
            }
        }

        /// <summary>
        /// Short suffix describing when an effect fires; a trigger not in the table gives an empty
        /// string, so its row shows no suffix.
        /// </summary>
        private string GetTriggerDescription(EffectTrigger trigger) => trigger switch
        {
            EffectTrigger.Looping                  => "— always on",
            EffectTrigger.OnSpray                  => "— on graffiti",
            EffectTrigger.OnSprayAttempt           => "— on spray press",
            EffectTrigger.OnJump                   => "— on jump",
            EffectTrigger.OnLand                   => "— on land",
            EffectTrigger.OnWallPlant              => "— on wall plant",
            EffectTrigger.OnBoostTrick             => "— on boost trick",
            EffectTrigger.OnBoost                  => "— on boost",
            EffectTrigger.OnBoostLooping           => "— while boosting",
            EffectTrigger.OnSlide                  => "— on slide",
            EffectTrigger.OnGraceEnd               => "— on grace end",
            EffectTrigger.OnGraceStart             => "— on grace start",
            EffectTrigger.OnGraceStartLooping      => "— during grace",
            EffectTrigger.OnDeath                  => "— on death",
            EffectTrigger.OnEmote                  => "— on emote",
            EffectTrigger.OnGrind                  => "— on grind start",
            EffectTrigger.OnGrindLooping           => "— while grinding",
            EffectTrigger.OnManual                 => "— on manual",
            EffectTrigger.OnComboBank              => "— on combo bank",
            _                                      => ""
        };

        /// <summary>
        /// Action screen for one owned effect. An equipped item offers only Unequip; an unequipped
        /// one offers Equip when a slot is free and Sell unless it is Special or Mythic. After
        /// equip or unequip the app returns to the inventory overview and RestoreIndex clamps the
        /// saved rarity-list row to that screen's length.
        /// </summary>
        private void ShowItemConfirm(EffectDefinition def)
        {
            savedInventoryIndex = ScrollView.SelectedIndex;
            currentScreen = AppScreen.ItemConfirm;
            currentConfirmDef = def;
            ScrollView.RemoveAllButtons();

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => { ShowInventoryRarity(def.Rarity); RestoreIndex(savedInventoryIndex); };
            ScrollView.AddButton(backButton);

            string color = GetRarityColor(def.Rarity);
            var nameBtn = PhoneUIUtility.CreateSimpleButton($"<color={color}>[{def.Rarity}] {def.DisplayName}</color>");
            ScrollView.AddButton(nameBtn);

            bool isEquipped = GamblingSaveData.Instance.IsEquipped(def.Id);

            if (isEquipped)
            {
                var unequipBtn = PhoneUIUtility.CreateSimpleButton("Unequip");
                unequipBtn.OnConfirm += () =>
                {
                    GamblingSaveData.Instance.Unequip(def.Id);
                    ShowInventory();
                    RestoreIndex(savedInventoryIndex);
                };
                ScrollView.AddButton(unequipBtn);
                // Special and Mythic items can never be sold, so the hint about unequipping to
                // sell is left out for them.
                if (def.Rarity != RewardTier.Special && def.Rarity != RewardTier.Mythic)
                {
                    var note = PhoneUIUtility.CreateSimpleButton("Unequip to sell this item.");
                    ScrollView.AddButton(note);
                }
            }
            else
            {
                // Passive effects can always be equipped; active ones need fewer than five active
                // effects already equipped, e.g. with five active effects on, only passive items
                // show Equip.
                bool canEquip = def.IsPassive || GamblingSaveData.Instance.EquippedEffectIds
                    .Select(id => EffectRegistry.Get(id))
                    .Where(d => d != null && !d.IsPassive)
                    .Count() < 5;
                if (canEquip)
                {
                    var equipBtn = PhoneUIUtility.CreateSimpleButton("Equip");
                    equipBtn.OnConfirm += () =>
                    {
                        // The app returns to the inventory overview whether or not TryEquip equips
                        // the item.
                        GamblingSaveData.Instance.TryEquip(def.Id);
                        ShowInventory();
                        RestoreIndex(savedInventoryIndex);
                    };
                    ScrollView.AddButton(equipBtn);
                }
                else
                {
                    var note = PhoneUIUtility.CreateSimpleButton("You need to unequip an effect first.");
                    ScrollView.AddButton(note);
                }

                // Sell option — not available for Special or Mythic items
                if (def.Rarity == RewardTier.Special || def.Rarity == RewardTier.Mythic)
                {
                    // The early return leaves these tiers without a sell button.
                    var noSellNote = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_NEGATIVE}>This item cannot be sold.</color>");
                    ScrollView.AddButton(noSellNote);
                    return;
                }
                // sellValue is read when the screen is built, so the confirmation text and the
                // payout both use the figure shown on the button.
                int sellValue = GamblingManager.GetSellValue(def.Rarity);
                var sellBtn = PhoneUIUtility.CreateSimpleButton($"Sell for {sellValue} REP");
                // Selling goes through a confirm dialog whose validator accepts any text; on OK
                // the effect is removed from the saved inventory before the REP is paid and the
                // overview is rebuilt, and cancelling does nothing.
                sellBtn.OnConfirm += () =>
                {
                    TextInput.Instance.ShowOkCancel(
                        text =>
                        {
                            GamblingSaveData.Instance.RemoveEffect(def.Id);
                            GamblingManager.Rep += sellValue;
                            ShowInventory();
                        },
                        text => { },
                        text => true,
                        $"Sell {def.DisplayName} for {sellValue} REP? This cannot be undone.",
                        1, "", "");
                };
                ScrollView.AddButton(sellBtn);
            }
        }

        /// <summary>
        /// Static so code outside the app can refresh the label after REP changes. It does nothing
        /// before the app has initialised or before any REP label exists, and otherwise rewrites
        /// the label in the same format and integer case count used when it was built.
        /// </summary>
        public static void RefreshRepDisplay()
        {
            if (Instance == null) return;
            if (Instance.repDisplayButton == null) return;
            var text = Instance.repDisplayButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (text != null)
            {
                int ac = GamblingManager.Rep / GamblingManager.SpinCost;
                text.text = $"<color={COLOR_REP}>REP: {GamblingManager.Rep} ({ac} cases)</color>";
            }
        }

        /// <summary>
        /// Sends the trimmed code and this device's unique identifier as escaped query parameters
        /// in a GET request to a remote service, showing a "Redeeming..." label meanwhile. Once the
        /// request completes the screen is rebuilt with Back and a header and the response is
        /// inspected; the using block disposes the request on every path, including the early yield
        /// break.
        /// </summary>
        private System.Collections.IEnumerator RedeemCodeCoroutine(string code)
        {
            string machineId = SystemInfo.deviceUniqueIdentifier;
            string url = $"https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec?key={UnityEngine.Networking.UnityWebRequest.EscapeURL(code)}&machineId={UnityEngine.Networking.UnityWebRequest.EscapeURL(machineId)}";

            ScrollView.RemoveAllButtons();
            var loadingBtn = PhoneUIUtility.CreateSimpleButton("Redeeming...");
            ScrollView.AddButton(loadingBtn);

            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                // The coroutine pauses here until the request finishes, so the screen below is
                // rebuilt only after a response or failure.
                yield return request.SendWebRequest();

                ScrollView.RemoveAllButtons();
                var backButton = PhoneUIUtility.CreateSimpleButton("Back");
                backButton.OnConfirm += () => ShowMainMenu();
                ScrollView.AddButton(backButton);

                AddHeader("Redeem Code");

                // Any connection or HTTP-level failure ends here with a generic message and no
                // reward.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    AddDescription("Network error. Try again later.");
                    yield break;
                }

                // The body is not parsed as JSON; it is matched by substring. A body containing
                // "success":true is checked first, then the purpose strings are tried in order and
                // the first match wins. The patterns include no spaces, so "success": true written
                // with a space would not match and falls through to the error branches.
                string json = request.downloadHandler.text;

                if (json.Contains("\"success\":true"))
                {
                    // REP purposes add straight to REP; item purposes add the effect only when it
                    // is not owned and otherwise pay a fixed REP amount, so redeeming an item code
                    // again never creates a second inventory entry.
                    if (json.Contains("\"purpose\":\"rep_200\""))
                    {
                        GamblingManager.Rep += 200;
                        var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF44>Code redeemed! +200 REP!</color>");
                        ScrollView.AddButton(successLabel);
                    }
                    else if (json.Contains("\"purpose\":\"mythic_crown\""))
                    {
                        if (!GamblingSaveData.Instance.OwnedEffectIds.Contains("mythic_crown"))
                        {
                            GamblingSaveData.Instance.AddEffect("mythic_crown");
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FFFFFF>* MYTHIC * Mythic Crown added to inventory!</color>");
                            ScrollView.AddButton(successLabel);
                        }
                        else
                        {
                            GamblingManager.Rep += 10000;
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FFFFFF>You already own the crown! +10,000 REP instead.</color>");
                            ScrollView.AddButton(successLabel);
                        }
                    }
                    else if (json.Contains("\"purpose\":\"rep_10000\""))
                    {
                        GamblingManager.Rep += 10000;
                        var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF44>Code redeemed! +10000 REP!</color>");
                        ScrollView.AddButton(successLabel);
                    }
                    else if (json.Contains("\"purpose\":\"special_bday_hat\""))
                    {
                        if (!GamblingSaveData.Instance.OwnedEffectIds.Contains("special_bday_hat"))
                        {
                            GamblingSaveData.Instance.AddEffect("special_bday_hat");
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF88>[Special] Birthday Hat added to inventory!</color>");
                            ScrollView.AddButton(successLabel);
                        }
                        else
                        {
                            GamblingManager.Rep += 5000;
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF88>You already have the Birthday Hat! +5000 REP instead.</color>");
                            ScrollView.AddButton(successLabel);
                        }
                    }
                    else if (json.Contains("\"purpose\":\"special_badge\""))
                    {
                        if (!GamblingSaveData.Instance.OwnedEffectIds.Contains("special_badge"))
                        {
                            GamblingSaveData.Instance.AddEffect("special_badge");
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF88>[Special] AMT Badge added to inventory!</color>");
                            ScrollView.AddButton(successLabel);
                        }
                        else
                        {
                            GamblingManager.Rep += 5000;
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF88>You already have the badge! +5000 REP instead.</color>");
                            ScrollView.AddButton(successLabel);
                        }
                    }
                    else if (json.Contains("\"purpose\":\"special_glasses\""))
                    {
                        if (!GamblingSaveData.Instance.OwnedEffectIds.Contains("special_glasses"))
                        {
                            GamblingSaveData.Instance.AddEffect("special_glasses");
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF88>[Special] Glasses added to inventory!</color>");
                            ScrollView.AddButton(successLabel);
                        }
                        else
                        {
                            GamblingManager.Rep += 5000;
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF88>You already have the glasses! +5000 REP instead.</color>");
                            ScrollView.AddButton(successLabel);
                        }
                    }
                    else if (json.Contains("\"purpose\":\"rep_5000_halloween\""))
                    {
                        GamblingManager.Rep += 5000;
                        var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FF8800>Happy Halloween! +5000 REP!</color>");
                        ScrollView.AddButton(successLabel);
                    }
                    else if (json.Contains("\"purpose\":\"mythic_pumpkin\""))
                    {
                        if (!GamblingSaveData.Instance.OwnedEffectIds.Contains("mythic_pumpkin"))
                        {
                            GamblingSaveData.Instance.AddEffect("mythic_pumpkin");
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FF8800>[Mythic] Jack O'Lantern added to inventory!</color>");
                            ScrollView.AddButton(successLabel);
                        }
                        else
                        {
                            GamblingManager.Rep += 5000;
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FF8800>You already have the Jack O'Lantern! +5000 REP instead.</color>");
                            ScrollView.AddButton(successLabel);
                        }
                    }
                    else if (json.Contains("\"purpose\":\"mythic_skull\""))
                    {
                        if (!GamblingSaveData.Instance.OwnedEffectIds.Contains("mythic_skull"))
                        {
                            GamblingSaveData.Instance.AddEffect("mythic_skull");
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#AAAAAA>[Mythic] Skull Mask added to inventory!</color>");
                            ScrollView.AddButton(successLabel);
                        }
                        else
                        {
                            GamblingManager.Rep += 5000;
                            var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#AAAAAA>You already have the Skull Mask! +5000 REP instead.</color>");
                            ScrollView.AddButton(successLabel);
                        }
                    }
                    else
                    {
                        // A successful response with a purpose not listed above reports success
                        // without granting anything.
                        var successLabel = PhoneUIUtility.CreateSimpleButton($"<color=#44FF44>Code redeemed!</color>");
                        ScrollView.AddButton(successLabel);
                    }
                }
                else if (json.Contains("already_redeemed"))
                {
                    var errorLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FF4444>This code has already been used.</color>");
                    ScrollView.AddButton(errorLabel);
                }
                else if (json.Contains("invalid_key"))
                {
                    var errorLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FF4444>Invalid code.</color>");
                    ScrollView.AddButton(errorLabel);
                }
                else
                {
                    var errorLabel = PhoneUIUtility.CreateSimpleButton($"<color=#FF4444>Something went wrong. Try again.</color>");
                    ScrollView.AddButton(errorLabel);
                }
            }
        }

        /// <summary>
        /// Bet screen for blackjack. Any overlay left from an earlier round is cleaned up first,
        /// and the bet is clamped against current REP each time the screen is drawn, e.g. a saved
        /// bet of 500 becomes 300 once REP has dropped to 300.
        /// </summary>
        private void ShowBlackjackBet()
        {
            currentScreen = AppScreen.BlackjackBet;
            if (currentBlackjackOverlay != null)
            {
                currentBlackjackOverlay.Cleanup();
                currentBlackjackOverlay = null;
            }
            currentBet = Mathf.Clamp(currentBet, MinBet, Mathf.Min(MaxBet, GamblingManager.Rep));
            ScrollView.RemoveAllButtons();

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backButton);

            AddHeader("Blackjack");
            var repLabel = PhoneUIUtility.CreateSimpleButton($"Your REP: {GamblingManager.Rep}");
            ScrollView.AddButton(repLabel);
            var betLabel = PhoneUIUtility.CreateSimpleButton($"Bet: {currentBet} REP");
            ScrollView.AddButton(betLabel);

            // Each +/- press redraws the screen to show the new bet and restores the cursor to the
            // pressed button. The increase is capped at min(MaxBet, REP) and the decrease floored
            // at MinBet, e.g. at 300 REP a bet of 290 rises to 300, not 310.
            var incrementBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_POSITIVE}>+ {BetIncrement} REP</color>");
            incrementBtn.OnConfirm += () =>
            {
                PlaySelectSFX();
                int idx = ScrollView.SelectedIndex;
                currentBet = Mathf.Min(currentBet + BetIncrement, Mathf.Min(MaxBet, GamblingManager.Rep));
                ShowBlackjackBet();
                RestoreIndex(idx);
            };
            ScrollView.AddButton(incrementBtn);

            var decrementBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_NEGATIVE}>- {BetIncrement} REP</color>");
            decrementBtn.OnConfirm += () =>
            {
                PlaySelectSFX();
                int idx = ScrollView.SelectedIndex;
                currentBet = Mathf.Max(currentBet - BetIncrement, MinBet);
                ShowBlackjackBet();
                RestoreIndex(idx);
            };
            ScrollView.AddButton(decrementBtn);

            var customBetBtn = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_DESC}>Enter custom bet</color>");
            // The validator checks only MinBet..MaxBet; the OK handler also clamps to REP, so
            // entering 2000 with 500 REP sets the bet to 500. Text that does not parse leaves the
            // bet unchanged.
            customBetBtn.OnConfirm += () =>
            {
                TextInput.Instance.ShowOkCancel(
                    (text) =>
                    {
                        if (int.TryParse(text, out int cb))
                        {
                            currentBet = Mathf.Clamp(cb, MinBet, Mathf.Min(MaxBet, GamblingManager.Rep));
                            ShowBlackjackBet();
                        }
                    },
                    (text) => { },
                    (text) => int.TryParse(text, out int cb) && cb >= MinBet && cb <= MaxBet,
                    $"Enter bet amount ({MinBet} - {MaxBet} REP).", 6, currentBet.ToString(), currentBet.ToString()
                );
            };
            ScrollView.AddButton(customBetBtn);

            // DEAL is offered only when REP reaches MinBet.
            if (GamblingManager.Rep >= MinBet)
            {
                var dealBtn = PhoneUIUtility.CreateSimpleButton($"<color=#FFD700>DEAL</color>");
                dealBtn.OnConfirm += () =>
                {
                    // The stake is deducted here, before the game starts, so a loss needs no
                    // further deduction while wins and pushes hand the stake back in
                    // HandleBlackjackEnd. The row is saved so the cursor returns to DEAL after the
                    // round.
                    if (GamblingManager.Rep < currentBet) return;
                    PlayConfirmSFX();
                    savedBlackjackBetIndex = ScrollView.SelectedIndex;
                    GamblingManager.Rep -= currentBet;
                    currentBlackjackGame = new BlackjackGame();
                    currentBlackjackGame.StartGame(currentBet);
                    ShowBlackjackGame();
                };
                ScrollView.AddButton(dealBtn);
            }
            else
            {
                var notEnough = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_NEGATIVE}>Not enough REP to play!</color>");
                ScrollView.AddButton(notEnough);
            }
        }

        /// <summary>
        /// Shows a "Dealing cards..." label and hands the new game to the overlay for the deal
        /// animation. When it finishes, a round already decided by the deal goes straight to
        /// HandleBlackjackEnd; otherwise the Hit and Stand buttons are built.
        /// </summary>
        private void ShowBlackjackGame()
        {
            currentScreen = AppScreen.BlackjackGame;
            blackjackAnimating = true;
            ScrollView.RemoveAllButtons();

            var dealingPlaceholder = PhoneUIUtility.CreateSimpleButton("Dealing cards...");
            ScrollView.AddButton(dealingPlaceholder);

            currentBlackjackOverlay = BlackjackOverlay.Create(this, currentBlackjackGame, () =>
            {
                blackjackAnimating = false;
                if (currentBlackjackGame.Result != BlackjackResult.InProgress)
                {
                    HandleBlackjackEnd();
                }
                else ShowBlackjackActions();
            });
        }

        /// <summary>
        /// In each handler the game logic runs first and the overlay then animates the state it
        /// produced. After a hit, an ended round goes to HandleBlackjackEnd, otherwise the buttons
        /// are rebuilt for the next choice.
        /// </summary>
        private void ShowBlackjackActions()
        {
            ScrollView.RemoveAllButtons();

            var hitButton = PhoneUIUtility.CreateSimpleButton("Hit");
            hitButton.OnConfirm += () =>
            {
                if (blackjackAnimating) return;
                blackjackAnimating = true;
                currentBlackjackGame.Hit();
                currentBlackjackOverlay.TriggerHit(() =>
                {
                    blackjackAnimating = false;
                    if (currentBlackjackGame.Result != BlackjackResult.InProgress) HandleBlackjackEnd();
                    else ShowBlackjackActions();
                });
            };
            ScrollView.AddButton(hitButton);

            var standButton = PhoneUIUtility.CreateSimpleButton("Stand");
            standButton.OnConfirm += () =>
            {
                if (blackjackAnimating) return;
                blackjackAnimating = true;
                // The dealer's card count is read before Stand draws more cards, so the overlay
                // can tell which dealer cards are new. The stand callback always goes to
                // HandleBlackjackEnd.
                int dealerCardsBefore = currentBlackjackGame.DealerHand.Count;
                currentBlackjackGame.Stand();
                currentBlackjackOverlay.TriggerStand(dealerCardsBefore, () =>
                {
                    HandleBlackjackEnd();
                });
            };
            ScrollView.AddButton(standButton);
        }

        /// <summary>
        /// Settles the round. The stake was taken at DEAL, so payouts add it back: with a 100 bet a
        /// blackjack pays RoundToInt(150) = 150 and credits 250, a win or dealer bust credits 200,
        /// a push refunds 100 and a loss credits nothing. originalWinnings is profit only, which is
        /// what BlackjackNetRep records and the overlay shows.
        /// </summary>
        private void HandleBlackjackEnd()
        {
            blackjackAnimating = true;
            var result = currentBlackjackGame.Result;
            int originalWinnings = 0;

            switch (result)
            {
                case BlackjackResult.PlayerBlackjack:
                    originalWinnings = Mathf.RoundToInt(currentBlackjackGame.Bet * 1.5f);
                    GamblingManager.Rep += currentBlackjackGame.Bet + originalWinnings;
                    GamblingSaveData.Instance.BlackjackNetRep += originalWinnings;
                    break;
                case BlackjackResult.PlayerWin:
                case BlackjackResult.DealerBust:
                    originalWinnings = currentBlackjackGame.Bet;
                    GamblingManager.Rep += currentBlackjackGame.Bet + originalWinnings;
                    GamblingSaveData.Instance.BlackjackNetRep += originalWinnings;
                    break;
                case BlackjackResult.Push:
                    GamblingManager.Rep += currentBlackjackGame.Bet;
                    break;
                case BlackjackResult.DealerWin:
                case BlackjackResult.PlayerBust:
                    GamblingSaveData.Instance.BlackjackLosses++;
                    GamblingSaveData.Instance.BlackjackNetRep -= currentBlackjackGame.Bet;
                    break;
            }

            // blackjackAnimating stays set until the result animation ends; the overlay is then
            // released and the bet screen returns with the cursor on the row saved at DEAL.
            currentBlackjackOverlay.TriggerResult(result, originalWinnings, () =>
            {
                blackjackAnimating = false;
                currentBlackjackOverlay.Cleanup();
                currentBlackjackOverlay = null;
                ShowBlackjackBet();
                RestoreIndex(savedBlackjackBetIndex);
            });
        }
        /// <summary>
        /// Entry screen for wager races. While a lobby is not Closed it shows only a link back to
        /// that lobby and returns, so hosting or joining another lobby is not offered; otherwise it
        /// offers hosting a public or private lobby and joining a known public one.
        /// </summary>
        private void ShowWagerMain()
        {
            currentScreen = AppScreen.WagerMain;
            ScrollView.RemoveAllButtons();

            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backButton);

            AddHeader("Wager Race");

            var howItWorksBtn = PhoneUIUtility.CreateSimpleButton($"<color=#99FF99>How wager races work →</color>");
            howItWorksBtn.OnConfirm += () =>
            {
                InfoOverlay.Show(this, "HOW WAGER RACES WORK", new[]
                {
                    "1. Host or join a wager lobby.",
                    "2. Set your wager amount.",
                    "3. Press Ready Up.",
                    "4. Host locks the lobby when all ready.",
                    "5. Exit the casino app.",
                    "6. Start a grace through ACN as normal.",
                    "7. Winner gets the matched pot automatically.",
                    "",
                    "The lobby stays active until the",
                    "grace ends — do not close it!"
                });
            };
            ScrollView.AddButton(howItWorksBtn);

            // Active lobby — show return button
            if (WagerLobbyManager.State != WagerLobbyState.Closed)
            {
                var backToLobby = PhoneUIUtility.CreateSimpleButton($"<color=#FF8800>View Current Lobby</color>");
                backToLobby.OnConfirm += () => ShowWagerLobby();
                ScrollView.AddButton(backToLobby);
                return;
            }

            // Host public lobby
            AddDivider("Host a Lobby");
            var hostPublicBtn = PhoneUIUtility.CreateSimpleButton("Host Public Lobby");
            hostPublicBtn.OnConfirm += () =>
            {
                // CreateLobby's argument is the public flag; the lobby screen is drawn at once
                // from whatever state that leaves in WagerLobbyManager.
                WagerSync.CreateLobby(true);
                ShowWagerLobby();
            };
            ScrollView.AddButton(hostPublicBtn);

            var hostPrivateBtn = PhoneUIUtility.CreateSimpleButton("Host Private Lobby");
            hostPrivateBtn.OnConfirm += () =>
            {
                WagerSync.CreateLobby(false);
                ShowWagerLobby();
            }; 
            ScrollView.AddButton(hostPrivateBtn);

            // Join available lobby
            AddDivider("Join a Lobby");
            var clientController = ClientController.Instance;
            // Join is offered only with a multiplayer client present, a known host (HostId
            // non-zero), a public lobby and the local player not already in it. Without a client
            // the note says multiplayer is needed; every other case reports no public lobby.
            if (clientController != null && WagerLobbyManager.HostId != 0 && WagerLobbyManager.IsPublic && !WagerLobbyManager.LocalPlayerInLobby())
            {
                var joinBtn = PhoneUIUtility.CreateSimpleButton($"<color=#44FF44>Join Available Public Lobby</color>");
                joinBtn.OnConfirm += () =>
                {
                    // The lobby screen is drawn right after the join request; OnLobbyUpdated
                    // redraws it when WagerSync reports an update.
                    WagerSync.RequestJoin();
                    ShowWagerLobby();
                };
                ScrollView.AddButton(joinBtn);
            }
            else if (clientController == null)
            {
                var offlineNote = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_DESC}>ACN multiplayer required.</color>");
                ScrollView.AddButton(offlineNote);
            }
            else
            {
                var noLobbyNote = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_DESC}>No public lobbies available.</color>");
                ScrollView.AddButton(noLobbyNote);
            }
        }

        /// <summary>
        /// Lobby screen, drawn from WagerLobbyManager each time. A locked lobby shows status, help
        /// and the player list; an open lobby adds wager, ready and host controls. Each action
        /// sends its change through WagerSync, then redraws and restores the cursor where needed.
        /// </summary>
        private void ShowWagerLobby()
        {
            currentScreen = AppScreen.WagerLobby;
            ScrollView.RemoveAllButtons();

            bool isLocked = WagerLobbyManager.State == WagerLobbyState.Locked;

            // Back button
            var backButton = PhoneUIUtility.CreateSimpleButton(isLocked ? "Back (lobby stays active)" : "Back");
            // isLocked is captured when the screen is drawn. Leaving a locked lobby only navigates
            // away and keeps the lobby active; in an open lobby the host confirms closing it and
            // anyone else confirms leaving, and both dialogs accept any text.
            backButton.OnConfirm += () =>
            {
                if (isLocked)
                {
                    ShowWagerMain();
                }
                else if (WagerLobbyManager.IsHost)
                {
                    TextInput.Instance.ShowOkCancel(
                        (text) =>
                        {
                            WagerSync.CloseLobby();
                            ShowWagerMain();
                        },
                        (text) => { },
                        (text) => true,
                        "Close the lobby? This will remove all players and cancel the wager. Type anything to confirm.",
                        1, "", ""
                    );
                }
                else
                {
                    TextInput.Instance.ShowOkCancel(
                        (text) =>
                        {
                            // A non-host leaving tells the host, then clears the local lobby state.
                            WagerSync.LeaveLobby();
                            ShowWagerMain();
                        },
                        (text) => { },
                        (text) => true,
                        "Leave the wager lobby? You will need to rejoin to participate. Type anything to confirm.",
                        1, "", ""
                    );
                }
            };
            ScrollView.AddButton(backButton);

            string privStatus = WagerLobbyManager.IsPublic ? "Public" : "Private";
            string lockStatus = isLocked ? "Locked" : "Open";
            // The header shows both the lock state and the public or private setting.
            AddHeader($"Wager Lobby — {lockStatus} — {privStatus}");

            if (isLocked)
            {
                // The risk line shows the local player's wager when one is set and a plain status
                // otherwise.
                var localP = WagerLobbyManager.GetLocalPlayer();
                string riskLabel = localP != null && localP.WagerAmount > 0
                    ? $"Your max risk: {localP.WagerAmount} REP — Lobby Locked!"
                    : "Lobby Locked!";
                var lockedLabel = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_WAGER}>{riskLabel}</color>");
                ScrollView.AddButton(lockedLabel);

                var startingHelp = PhoneUIUtility.CreateSimpleButton($"<color=#99FF99>How to start the grace →</color>");
                startingHelp.OnConfirm += () =>
                {
                    InfoOverlay.Show(this, "STARTING THE GRACE", new[]
                    {
                        "Your wager lobby is locked and ready!",
                        "",
                        "1. Press 'Back (lobby stays active)'.",
                        "2. Close the casino app.",
                        "3. Open the ACN multiplayer menu.",
                        "4. Start a grace as you normally would.",
                        "",
                        "REP transfers automatically when",
                        "the grace ends. Do NOT close the",
                        "lobby or the wager will be cancelled."
                    });
                };
                ScrollView.AddButton(startingHelp);
            }
            else
            {
                var localP = WagerLobbyManager.GetLocalPlayer();
                string riskLabel = localP != null && localP.WagerAmount > 0
                    ? $"Your max risk: {localP.WagerAmount} REP (or less if an opponent wagers less)"
                    : "Set your wager below to see your risk.";
                var riskLabelBtn = PhoneUIUtility.CreateSimpleButton(riskLabel);
                ScrollView.AddButton(riskLabelBtn);
            }

            // Player list
            AddDivider("Players");
            // Each player row is followed, for the host only, by a kick button for every non-host
            // player. The dictionary key is copied into capturedKey so each button kicks its own
            // player.
            foreach (var kvp in WagerLobbyManager.Players)
            {
                var p = kvp.Value;
                string hostTag = p.IsHost ? $" <color=#FFD700>[HOST]</color>" : "";
                string readyTag = p.IsReady ? $" <color={COLOR_POSITIVE}>[READY]</color>" : $" <color={COLOR_DESC}>[NOT READY]</color>";
                string wagerTag = p.WagerAmount > 0 ? $"{p.WagerAmount} REP" : "No wager set";

                var playerBtn = PhoneUIUtility.CreateSimpleButton($"{p.DisplayName}{hostTag} — {wagerTag}{readyTag}");
                ScrollView.AddButton(playerBtn);

                if (WagerLobbyManager.IsHost && !p.IsHost)
                {
                    ushort capturedKey = kvp.Key;
                    var kickBtn = PhoneUIUtility.CreateSimpleButton($"<color=#FF4444>Kick {p.DisplayName}</color>");
                    kickBtn.OnConfirm += () =>
                    {
                        savedWagerLobbyIndex = ScrollView.SelectedIndex;
                        WagerSync.KickPlayer(capturedKey);
                        ShowWagerLobby();
                        RestoreIndex(savedWagerLobbyIndex);
                    };
                    ScrollView.AddButton(kickBtn);
                }
            }

            // Wager, ready and host controls are built only while the lobby is Open.
            if (WagerLobbyManager.State == WagerLobbyState.Open)
            {
                AddDivider("Your Wager");
                var localPlayer = WagerLobbyManager.GetLocalPlayer();
                int currentWager = localPlayer != null ? localPlayer.WagerAmount : 0;

                var setWagerBtn = PhoneUIUtility.CreateSimpleButton(currentWager > 0 ? $"Change Wager ({currentWager} REP)" : $"<color={COLOR_WAGER}>Set Wager (required to ready up)</color>");
                // The validator compares the entry with REP; the OK handler checks again with
                // WagerLobbyManager.CanAffordWager and does nothing if that check fails.
                setWagerBtn.OnConfirm += () => TextInput.Instance.ShowOkCancel(
                    (text) =>
                    {
                        if (int.TryParse(text, out int w) && w > 0 && WagerLobbyManager.CanAffordWager(w))
                        {
                            savedWagerLobbyIndex = ScrollView.SelectedIndex;
                            WagerSync.SetWager(w);
                            ShowWagerLobby();
                            RestoreIndex(savedWagerLobbyIndex);
                        }
                    },
                    (text) => { },
                    (text) => int.TryParse(text, out int w) && w > 0 && GamblingManager.Rep >= w,
                    $"Enter wager amount. You have {GamblingManager.Rep} REP.", 7, "100", currentWager > 0 ? currentWager.ToString() : ""
                );
                ScrollView.AddButton(setWagerBtn);

                // Ready button — only show if wager is set, otherwise show a note
                if (localPlayer != null && localPlayer.WagerAmount > 0)
                {
                    // isReady is captured at draw time, so the button sends the opposite of the
                    // state it displays.
                    bool isReady = localPlayer.IsReady;
                    var readyBtn = PhoneUIUtility.CreateSimpleButton(isReady ? $"<color=#888888>Unready</color>" : $"<color=#44FF44>Ready Up</color>");
                    readyBtn.OnConfirm += () =>
                    {
                        savedWagerLobbyIndex = ScrollView.SelectedIndex;
                        WagerSync.SetReady(!isReady);
                        ShowWagerLobby();
                        RestoreIndex(savedWagerLobbyIndex);
                    };
                    ScrollView.AddButton(readyBtn);
                }
                else if (localPlayer != null)
                {
                    AddDescription("Set a wager to ready up.");
                }

                if (WagerLobbyManager.IsHost)
                {
                    AddDivider("Host Controls");
                    var publicBtn = PhoneUIUtility.CreateSimpleButton(WagerLobbyManager.IsPublic ? "Make Private" : "Make Public");
                    publicBtn.OnConfirm += () =>
                    {
                        savedWagerLobbyIndex = ScrollView.SelectedIndex;
                        WagerSync.TogglePublic();
                        ShowWagerLobby();
                        RestoreIndex(savedWagerLobbyIndex);
                    };
                    ScrollView.AddButton(publicBtn);

                    // allReady needs at least two players and every player ready, host included,
                    // e.g. a ready host alone sees the waiting line with 1/1 ready.
                    bool allReady = WagerLobbyManager.Players.Count > 1;
                    foreach (var p in WagerLobbyManager.Players.Values)
                        if (!p.IsReady) { allReady = false; break; }

                    if (allReady)
                    {
                        var lockBtn = PhoneUIUtility.CreateSimpleButton($"<color=#FF8800>Lock Lobby & Start Wager Race</color>");
                        // The lock is sent and the screen redrawn at once; once WagerLobbyManager
                        // reports Locked, only the locked view is shown.
                        lockBtn.OnConfirm += () => { WagerSync.LockLobby(); ShowWagerLobby(); };
                        ScrollView.AddButton(lockBtn);
                    }
                    else
                    {
                        int readyCount = 0;
                        foreach (var p in WagerLobbyManager.Players.Values) if (p.IsReady) readyCount++;
                        AddDescription($"Waiting for players to ready up ({readyCount}/{WagerLobbyManager.Players.Count} ready)...");
                    }
                }
            }
        }

        /// <summary>
        /// Shown from WagerSync.OnResolve. The local player counts as the winner only if a
        /// multiplayer client exists and its LocalID matches winnerId; everyone else sees the loss
        /// line with repChange printed as received. currentScreen is set to WagerMain, so a later
        /// lobby update draws the wager main screen over this result.
        /// </summary>
        private void ShowWagerResult(ushort winnerId, int repChange, string winnerName)
        {
            currentScreen = AppScreen.WagerMain;
            ScrollView.RemoveAllButtons();

            AddHeader("Wager Result");

            var clientController = ClientController.Instance;
            bool isWinner = clientController != null && clientController.LocalID == winnerId;
            if (isWinner)
            {
                var winLabel = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_POSITIVE}>You won the wager race! +{repChange} REP</color>");
                ScrollView.AddButton(winLabel);
            }
            else
            {
                var loseLabel = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_NEGATIVE}>{winnerName} won the wager race! {repChange} REP</color>");
                ScrollView.AddButton(loseLabel);
            }

            var repLabel = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_REP}>Total REP: {GamblingManager.Rep}</color>");
            ScrollView.AddButton(repLabel);

            var okButton = PhoneUIUtility.CreateSimpleButton($"<color={COLOR_POSITIVE}>OK</color>");
            okButton.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(okButton);

            var hostAnotherBtn = PhoneUIUtility.CreateSimpleButton("Host Another Wager");
            hostAnotherBtn.OnConfirm += () => ShowWagerMain();
            ScrollView.AddButton(hostAnotherBtn);
        }

        /// <summary>
        /// Read-only summary built from GamblingSaveData. Rows with nothing to show are skipped:
        /// the rarest roll needs RarestItemRank above zero, the win rate needs at least one grace
        /// and the biggest wager needs a positive value.
        /// </summary>
        private void ShowStats()
        {
            currentScreen = AppScreen.Stats;
            ScrollView.RemoveAllButtons();
            var backButton = PhoneUIUtility.CreateSimpleButton("Back");
            backButton.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backButton);
            AddHeader("Stats");
            var gd = GamblingSaveData.Instance;
            AddDivider("Cases");
            var statLabel = PhoneUIUtility.CreateSimpleButton($"Total cases opened: {gd.TotalCasesOpened}");
            ScrollView.AddButton(statLabel);
            if (gd.RarestItemRank > 0)
            {
                // The rarity is stored as a string and parsed back into RewardTier by name to pick
                // its colour.
                string rarityColor = GetRarityColor((RewardTier)System.Enum.Parse(typeof(RewardTier), gd.RarestItemRarity));
                string youHave = $"Rarest roll: <color={rarityColor}>[{gd.RarestItemRarity}] {gd.RarestItemName}</color>";
                var rareLabel = PhoneUIUtility.CreateSimpleButton(youHave);
                ScrollView.AddButton(rareLabel);
            }
            AddDivider("REP");
            var earnedLabel = PhoneUIUtility.CreateSimpleButton($"Total REP earned: <color={COLOR_POSITIVE}>{gd.TotalRepEarned}</color>");
            ScrollView.AddButton(earnedLabel);
            var spentLabel = PhoneUIUtility.CreateSimpleButton($"Total REP spent: <color={COLOR_NEGATIVE}>{gd.TotalRepSpent}</color>");
            ScrollView.AddButton(spentLabel);
            // Net is earned minus spent, e.g. 5000 earned and 7000 spent shows -2000 in the
            // negative colour.
            long net = gd.TotalRepEarned - gd.TotalRepSpent;
            string netColor = net >= 0 ? COLOR_POSITIVE : COLOR_NEGATIVE;
            var netLabel = PhoneUIUtility.CreateSimpleButton($"Net REP: <color={netColor}>{net}</color>");
            ScrollView.AddButton(netLabel);
            AddDivider("Grace Races");
            var gracesLabel = PhoneUIUtility.CreateSimpleButton($"Wins: <color={COLOR_POSITIVE}>{gd.GraceWins}</color>  " +
                $"Losses: <color={COLOR_NEGATIVE}>{gd.GraceLosses}</color>");
            ScrollView.AddButton(gracesLabel);
            int totalGraces = gd.GraceWins + gd.GraceLosses;
            if (totalGraces > 0)
            {
                // Wins over total graces as a percentage with one decimal, e.g. 3 wins and 1 loss
                // give 75.0%.
                float winRate = (float)gd.GraceWins / totalGraces * 100f;
                var winRateLabel = PhoneUIUtility.CreateSimpleButton($"Win rate: {winRate:F1}%");
                ScrollView.AddButton(winRateLabel);
            }
            AddDivider("Combo Score");
            // N0 formats with group separators and no decimals.
            var comboLabel = PhoneUIUtility.CreateSimpleButton($"Biggest combo: {gd.BiggestComboScore:N0}");
            ScrollView.AddButton(comboLabel);
            AddDivider("Wager Races");
            var wagerLabel = PhoneUIUtility.CreateSimpleButton($"Wins: <color={COLOR_POSITIVE}>{gd.WagerWins}</color>  " +
                $"Losses: <color={COLOR_NEGATIVE}>{gd.WagerLosses}</color>");
            ScrollView.AddButton(wagerLabel);
            if (gd.BiggestWagerWon > 0)
            {
                var biggestWagerLabel = PhoneUIUtility.CreateSimpleButton($"Biggest wager won: <color={COLOR_POSITIVE}>{gd.BiggestWagerWon} REP</color>");
                ScrollView.AddButton(biggestWagerLabel);
            }
            AddDivider("Blackjack");
            var bjLossLabel = PhoneUIUtility.CreateSimpleButton($"Losses: <color={COLOR_NEGATIVE}>{gd.BlackjackLosses}</color>");
            ScrollView.AddButton(bjLossLabel);
            // Only zero or positive values get an explicit plus sign; negative values already
            // print their minus.
            string bjNetColor = gd.BlackjackNetRep >= 0 ? COLOR_POSITIVE : COLOR_NEGATIVE;
            string bjNetSign = gd.BlackjackNetRep >= 0 ? "+" : "";
            var bjNetLabel = PhoneUIUtility.CreateSimpleButton($"Net REP from blackjack: " +
                $"<color={bjNetColor}>{bjNetSign}{gd.BlackjackNetRep}</color>");
            ScrollView.AddButton(bjNetLabel);
        }
    }
}
