/*
 * Runs a phone app that spends and awards REP through spray-case openings, an effect inventory,
 * blackjack, multiplayer wager lobbies, code redemption and a stats page. Every screen is built
 * the same way: a Show method sets currentScreen, clears the shared ScrollView and adds buttons
 * whose OnConfirm lambdas call the next Show method. Navigation is therefore a chain of full
 * rebuilds, not stored views. REP is read and written through GamblingManager.Rep, and owned or
 * equipped effects through GamblingSaveData.Instance. Costs are taken before an animation overlay
 * starts, and results are applied in the overlay's completion callback. Lobby and redeem events
 * come back through WagerSync delegates and a coroutine, and they redraw only when currentScreen
 * says the matching screen is up.
 */
using BombRushMP.Plugin;
using CommonAPI;
using CommonAPI.Phone;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace BRCGambling
{
    /// <summary>
    /// A single phone app whose screens all share one ScrollView. State that must survive a
    /// rebuild, such as the bet, saved selections, the quick-open flag and the running blackjack
    /// game, is held in fields rather than in the buttons, because every Show method discards all
    /// buttons first.
    /// </summary>
    public class AppGambling : CustomApp
    {
        /// <summary>
        /// Points at the REP label most recently built by ShowMainMenu or ShowCaseOpening, so
        /// RefreshRepDisplay can rewrite its text without rebuilding the screen. Other screens do
        /// not reassign it, so after navigating away it still refers to the last such label
        /// created.
        /// </summary>
        private PhoneButton repDisplayButton;

        /// <summary>
        /// Assigned in OnAppInit. Static members such as RefreshRepDisplay go through it and return
        /// early while it is still null.
        /// </summary>
        public static AppGambling Instance;

        /// <summary>
        /// The game object holds the hand logic and the overlay draws it. A new game is created on
        /// each DEAL, and the overlay is created in ShowBlackjackGame and released with Cleanup
        /// when a round ends or the bet screen reopens.
        /// </summary>
        BlackjackGame currentBlackjackGame;
        BlackjackOverlay currentBlackjackOverlay;

        /// <summary>
        /// Bets move in steps of BetIncrement and are always clamped to MinBet..min(MaxBet, Rep).
        /// For example, with Rep 150 and a bet of 140, pressing + gives min(160, 150) = 150.
        /// </summary>
        const int BetIncrement = 20;
        const int MinBet = 60;
        const int MaxBet = 50000;

        // Upper limit for REP granted by a settable "rep:" redemption. (Codes that grant items have no REP cap.)
        const int MaxRedeemRep = 1000000000;

        /// <summary>
        /// Identifies which screen is showing. WagerSync callbacks and the redeem coroutine compare
        /// against it to decide whether a redraw is wanted, so every Show method must set it before
        /// building buttons.
        /// </summary>
        enum AppScreen { MainMenu, CaseOpening, Inventory, ItemConfirm, Result,
            BlackjackBet, BlackjackGame, BlackjackResult, WagerMain, WagerLobby, Stats, Redeem }

        /// <summary>
        /// Selection positions saved before a screen is rebuilt and restored afterwards with
        /// RestoreIndex, so the highlight does not jump back to Back after an action.
        /// </summary>
        int savedInventoryIndex = 0;
        int savedBlackjackBetIndex = 0;
        int savedWagerLobbyIndex = 0;

        /// <summary>
        /// Kept across visits to the bet screen and re-clamped each time ShowBlackjackBet runs,
        /// because Rep may have changed since the bet was chosen.
        /// </summary>
        int currentBet = MinBet;
        AppScreen currentScreen = AppScreen.MainMenu;
        /// <summary>
        /// True while a blackjack overlay animation is running. The Hit and Stand handlers return
        /// at once while it is set, which stops a second action from being queued mid-animation.
        /// </summary>
        bool blackjackAnimating = false;
        /// <summary>
        /// Passed to the case overlays as their fast flag. In multi-case results it also hides the
        /// per-item sold list, leaving only the summary line.
        /// </summary>
        bool quickOpenEnabled = false;

        EffectDefinition currentConfirmDef = null;

        /// <summary>
        /// Hex colours inserted into TextMeshPro rich-text color tags. GetRarityColor also reuses
        /// some of these, so changing one can change rarity colours as well.
        /// </summary>
        const string COLOR_HEADER = "#1A1A4E";
        const string COLOR_DIVIDER = "#2A2A6E";
        const string COLOR_REP = "#FFD700";
        const string COLOR_POSITIVE = "#44FF44";
        const string COLOR_NEGATIVE = "#FF4444";
        const string COLOR_WAGER = "#FF8800";
        const string COLOR_CASE = "#88CCFF";
        const string COLOR_INVENTORY = "#CC44FF";
        const string COLOR_BLACKJACK = "#44FF44";
        const string COLOR_DESC = "#888888";
        const string COLOR_REDEEM = "#FFD700";

        /// <summary>
        /// Number of cases in a batch open. MultiOpenCost and the x-count labels are derived from
        /// it.
        /// </summary>
        internal const int MultiOpenCount = 10;

        /// <summary>
        /// Base address of the redemption endpoint. RedeemCodeCoroutine appends the escaped code,
        /// the escaped device id and RedeemProtocolVersion as query parameters.
        /// </summary>
        internal const string RedeemUrl = "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
        /// <summary>
        /// Applied to UnityWebRequest.timeout. A request that runs longer ends without success and
        /// is reported as a network error.
        /// </summary>
        internal const int RedeemTimeoutSeconds = 20;
        /// <summary>
        /// Static, so the guard holds even if the redeem coroutine outlives this app object. It is
        /// set as the coroutine starts and cleared in its finally block.
        /// </summary>
        static bool redeemInProgress = false;
        /// <summary>
        /// Sent as the v query parameter. ApplyRedeemResponse turns an update_required reply into a
        /// prompt to update the mod.
        /// </summary>
        const int RedeemProtocolVersion = 3;

        /// <summary>
        /// Registers this app type with the phone under its display name and icon. OnAppInit later
        /// builds its UI.
        /// </summary>
        public static void Initialize()
        {
            PhoneAPI.RegisterApp<AppGambling>("Gambling!", GamblingPlugin.AppIcon);
        }

        /// <summary>
        /// RedeemClaims.ConfirmAll is called before anything else, and again after each claim is
        /// recorded in ApplyRedeemResponse. ScrollView has to exist before the WagerSync delegates
        /// are assigned, because each of them rebuilds it.
        /// </summary>
        public override void OnAppInit()
        {
            RedeemClaims.ConfirmAll();
            Instance = this;

            base.OnAppInit();

            CreateTitleBar("Monkey Casino", GamblingPlugin.AppIcon, 80f);

            ScrollView = PhoneScrollView.Create(this, 275f, 1600f);

            // Lobby changes redraw only the two wager screens. On any other screen nothing
            // happens, so an update never pulls the player off the inventory or blackjack.
            WagerSync.OnLobbyUpdated = () =>
            {
                if (currentScreen == AppScreen.WagerLobby) ShowWagerLobby();
                else if (currentScreen == AppScreen.WagerMain) ShowWagerMain();
            };

            // Builds the kicked notice directly instead of calling ShowWagerMain. Because
            // currentScreen is set to WagerMain, the next lobby update replaces this notice with
            // the normal wager screen.
            WagerSync.OnKicked = () =>
            {
                currentScreen = AppScreen.WagerMain;
                ScrollView.RemoveAllButtons();
                var back = PhoneUIUtility.CreateSimpleButton("Back");
                back.OnConfirm += () => ShowMainMenu();
                ScrollView.AddButton(back);
                AddHeader("Wager Race");
                AddDescription("You were kicked from the wager lobby.");
                AddDescription("Host a new lobby or join another one.");
            };

            // Shows the result whatever screen is open, replacing it. ShowWagerResult marks the
            // screen as WagerMain, so later lobby updates can redraw over it.
            WagerSync.OnResolve = (winnerId, repChange, winnerName) =>
            {
                ShowWagerResult(winnerId, repChange, winnerName);
            };

            ShowMainMenu();
        }

        /// <summary>
        /// Header and divider produce the same framed label in different colours. Neither gets an
        /// OnConfirm handler, so selecting one does nothing.
        /// </summary>
        void AddHeader(string text)
        {
            SimplePhoneButton btn = PhoneUIUtility.CreateSimpleButton("<color=" + COLOR_HEADER + ">── " + text + " ──</color>");
            ScrollView.AddButton(btn);
        }

        void AddDivider(string text)
        {
            SimplePhoneButton btn = PhoneUIUtility.CreateSimpleButton("<color=" + COLOR_DIVIDER + ">── " + text + " ──</color>");
            ScrollView.AddButton(btn);
        }

        /// <summary>
        /// Builds a grey, word-wrapped row. ForceMeshUpdate makes preferredHeight reflect the
        /// wrapped layout before the row's height is set to it plus 16 of padding. If the button
        /// has no TextMeshPro child, it keeps its default size.
        /// </summary>
        void AddDescription(string text)
        {
            var btn = PhoneUIUtility.CreateSimpleButton("<color=" + COLOR_DESC + ">" + text + "</color>");
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (txt != null)
            {
                txt.enableWordWrapping = true;
                txt.ForceMeshUpdate();
                var rt = btn.GetComponent<RectTransform>();
                if (rt != null) rt.sizeDelta = new Vector2(rt.sizeDelta.x, txt.preferredHeight + 16f);
            }
            ScrollView.AddButton(btn);
        }

        /// <summary>
        /// Clamps the saved position to the current button count. For example, index 7 on a rebuilt
        /// screen with 5 buttons selects index 4. UpdateButtons then applies the new selection.
        /// </summary>
        void RestoreIndex(int index)
        {
            ScrollView.SelectedIndex = Mathf.Clamp(index, 0, ScrollView.Buttons.Count - 1);
            ScrollView.UpdateButtons();
        }

        /// <summary>
        /// Rebuilds the landing screen. The case count uses integer division: with Rep 250 and a
        /// SpinCost of 100 it shows 2. Index 0 is the REP label, so RestoreIndex(1) starts the
        /// selection on Open Spray Case.
        /// </summary>
        void ShowMainMenu()
        {
            currentScreen = AppScreen.MainMenu;
            ScrollView.RemoveAllButtons();

            int casesAvailable = GamblingManager.Rep / GamblingManager.SpinCost;
            repDisplayButton = PhoneUIUtility.CreateSimpleButton(
                string.Format("<color={0}>REP: {1} ({2} cases)</color>", COLOR_REP, GamblingManager.Rep, casesAvailable)
            );
            ScrollView.AddButton(repDisplayButton);

            SimplePhoneButton openBtn = PhoneUIUtility.CreateSimpleButton("<color=#88CCFF>Open Spray Case</color>");
            openBtn.OnConfirm += () => ShowCaseOpening();
            ScrollView.AddButton(openBtn);

            SimplePhoneButton inventoryBtn = PhoneUIUtility.CreateSimpleButton("<color=#CC44FF>Inventory</color>");
            inventoryBtn.OnConfirm += () => ShowInventory();
            ScrollView.AddButton(inventoryBtn);

            SimplePhoneButton blackjackBtn = PhoneUIUtility.CreateSimpleButton("<color=#44FF44>Blackjack</color>");
            blackjackBtn.OnConfirm += () => ShowBlackjackBet();
            ScrollView.AddButton(blackjackBtn);

            SimplePhoneButton wagerBtn = PhoneUIUtility.CreateSimpleButton("<color=#FF8800>Wager Race</color>");
            wagerBtn.OnConfirm += () => ShowWagerMain();
            ScrollView.AddButton(wagerBtn);

            SimplePhoneButton redeemBtn = PhoneUIUtility.CreateSimpleButton("<color=#FFD700>Redeem Code</color>");
            // The text prompt's validator rejects empty input, and the code is trimmed before
            // StartRedeem. Cancel does nothing.
            redeemBtn.OnConfirm += () =>
            {
                BombRushMP.Mono.Runtime.TextInput.Instance.ShowOkCancel(
                    (text) => StartRedeem(text.Trim()),
                    (text) => { },
                    (text) => text.Length > 0,
                    "Enter your redemption code.",
                    30,
                    "ELREVAN-XXXXX-XXXXX",
                    "");
            };
            ScrollView.AddButton(redeemBtn);

            SimplePhoneButton statsBtn = PhoneUIUtility.CreateSimpleButton("<color=#888888>Stats</color>");
            statsBtn.OnConfirm += () => ShowStats();
            ScrollView.AddButton(statsBtn);

            RestoreIndex(1);
        }

        /// <summary>
        /// Cost of a batch: SpinCost multiplied by MultiOpenCount.
        /// </summary>
        static int MultiOpenCost { get => GamblingManager.SpinCost * MultiOpenCount; }

        /// <summary>
        /// The open buttons are added only when affordable, so their positions are recorded as they
        /// are added. At the end, selectMulti picks the multi button when it exists, which is how a
        /// multi result's Back returns to it. Otherwise the single button is picked. If neither can
        /// be afforded, RestoreIndex is not called from here.
        /// </summary>
        void ShowCaseOpening(bool selectMulti = false)
        {
            currentScreen = AppScreen.CaseOpening;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backBtn);

            int singleIndex = -1;
            int multiIndex = -1;

            if (GamblingManager.Rep >= GamblingManager.SpinCost)
            {
                singleIndex = ScrollView.Buttons.Count;
                SimplePhoneButton openBtn = PhoneUIUtility.CreateSimpleButton(
                    string.Format("<color={0}>Open Case ({1} REP)</color>", COLOR_CASE, GamblingManager.SpinCost)
                );
                openBtn.OnConfirm += () => OpenSingleCase();
                ScrollView.AddButton(openBtn);
            }
            else
            {
                SimplePhoneButton notEnough = PhoneUIUtility.CreateSimpleButton(
                    "<color=#FF4444>Not enough REP, boss up and get some.</color>"
                );
                ScrollView.AddButton(notEnough);
            }

            if (GamblingManager.Rep >= MultiOpenCost)
            {
                multiIndex = ScrollView.Buttons.Count;
                SimplePhoneButton multiBtn = PhoneUIUtility.CreateSimpleButton(
                    string.Format("<color={0}>Open x{1} Cases ({2} REP)</color>", COLOR_CASE, MultiOpenCount, MultiOpenCost)
                );
                multiBtn.OnConfirm += () => OpenMultiCase();
                ScrollView.AddButton(multiBtn);
            }

            SimplePhoneButton quickBtn = PhoneUIUtility.CreateSimpleButton(
                quickOpenEnabled ? "<color=#44FF44>Quick Open: ON</color>" : "<color=#888888>Quick Open: OFF</color>"
            );
            // Flipping Quick Open rebuilds the screen to update the label and description. The
            // saved index is then restored, overriding the selection ShowCaseOpening just chose,
            // so the cursor stays on the toggle.
            quickBtn.OnConfirm += () =>
            {
                int savedIdx = ScrollView.SelectedIndex;
                quickOpenEnabled = !quickOpenEnabled;
                ShowCaseOpening();
                RestoreIndex(savedIdx);
            };
            ScrollView.AddButton(quickBtn);

            int casesLeft = GamblingManager.Rep / GamblingManager.SpinCost;
            repDisplayButton = PhoneUIUtility.CreateSimpleButton(
                string.Format("<color={0}>REP: {1} ({2} cases)</color>", COLOR_REP, GamblingManager.Rep, casesLeft)
            );
            ScrollView.AddButton(repDisplayButton);

            AddDescription(quickOpenEnabled
                ? "Quick Open: fast spins and a short summary. Duplicates are sold automatically."
                : "Duplicates are sold automatically.");

            if (selectMulti && multiIndex >= 0) RestoreIndex(multiIndex);
            else if (singleIndex >= 0) RestoreIndex(singleIndex);
        }

        /// <summary>
        /// Affordability is checked again because this also runs from the Open again button. REP is
        /// deducted before the overlay starts. The plain label replaces all buttons, so no second
        /// open can be pressed while the overlay loads.
        /// </summary>
        void OpenSingleCase()
        {
            if (GamblingManager.Rep < GamblingManager.SpinCost) return;
            GamblingManager.Rep -= GamblingManager.SpinCost;
            ShowOpeningLabel("Opening...");
            StartCoroutine(LaunchOverlay(quickOpenEnabled));
        }

        /// <summary>
        /// Same flow as OpenSingleCase at batch cost: the whole MultiOpenCost is taken at once and
        /// the batch overlay is launched.
        /// </summary>
        void OpenMultiCase()
        {
            if (GamblingManager.Rep < MultiOpenCost) return;
            GamblingManager.Rep -= MultiOpenCost;
            ShowOpeningLabel(string.Format("Opening {0} cases...", MultiOpenCount));
            StartCoroutine(LaunchMultiOverlay(quickOpenEnabled));
        }

        void ShowOpeningLabel(string text)
        {
            ScrollView.RemoveAllButtons();
            ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(text));
        }

        /// <summary>
        /// TotalCasesOpened is counted when the coroutine starts, before the overlay shows
        /// anything. The one-frame yield delays creating the overlay to the next frame. The single
        /// result is wrapped in a one-item list so ShowCaseResults handles single and batch opens
        /// the same way.
        /// </summary>
        IEnumerator LaunchOverlay(bool fast = false)
        {
            GamblingSaveData.Instance.TotalCasesOpened++;
            yield return null;
            CaseOpeningOverlay.Create(this, fast, (result, effect) =>
            {
                ShowCaseResults(new List<(RewardTier, EffectDefinition)> { (result, effect) }, multi: false);
            });
        }

        /// <summary>
        /// Adds MultiOpenCount to the case counter in one step, then creates the batch overlay
        /// after a one-frame yield. The overlay's result list goes straight to ShowCaseResults with
        /// multi set.
        /// </summary>
        IEnumerator LaunchMultiOverlay(bool fast = false)
        {
            GamblingSaveData.Instance.TotalCasesOpened += MultiOpenCount;
            yield return null;
            CaseOpeningOverlay.CreateMulti(this, fast, (results) =>
            {
                ShowCaseResults(results, multi: true);
            });
        }

        /// <summary>
        /// Applies and shows the rolled effects. Null effects are skipped. An effect counts as a
        /// duplicate if it is already owned or already granted earlier in the same batch. For
        /// example, two rolls of the same unowned Common in one batch grant the first and sell the
        /// second. Grants are saved through AddEffect, and sales are added to Rep as one sum.
        /// </summary>
        void ShowCaseResults(List<(RewardTier, EffectDefinition)> results, bool multi)
        {
            currentScreen = AppScreen.Result;
            ScrollView.RemoveAllButtons();

            var toGrant = new List<EffectDefinition>();
            var toSell = new List<EffectDefinition>();

            foreach (var (roll, effect) in results)
            {
                if (effect == null) continue;
                bool isDupe = GamblingSaveData.Instance.OwnedEffectIds.Contains(effect.Id) ||
                              toGrant.Any(e => e.Id == effect.Id);
                if (isDupe) toSell.Add(effect);
                else toGrant.Add(effect);
            }

            foreach (var def in toGrant)
                GamblingSaveData.Instance.AddEffect(def.Id);

            // Each duplicate sells for GetSellValue of its rarity. For example, three duplicates
            // worth 10, 10 and 40 add 60 REP in a single change to Rep.
            int repGained = toSell.Sum(d => GamblingManager.GetSellValue(d.Rarity));
            if (repGained > 0)
                GamblingManager.Rep += repGained;

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            // Back passes multi on, so after a batch result the case screen selects the batch
            // button again.
            backBtn.OnConfirm += () => ShowCaseOpening(multi);
            ScrollView.AddButton(backBtn);

            // Checked after the duplicate proceeds are added, so a sale can be what makes another
            // open affordable.
            int openCost = multi ? MultiOpenCost : GamblingManager.SpinCost;
            if (GamblingManager.Rep >= openCost)
            {
                string openLabel = multi
                    ? string.Format("Open x{0} again ({1} REP)", MultiOpenCount, openCost)
                    : string.Format("Open again ({0} REP)", openCost);
                SimplePhoneButton againBtn = PhoneUIUtility.CreateSimpleButton(
                    "<color=#88CCFF>" + openLabel + "</color>");
                againBtn.OnConfirm += () =>
                {
                    if (multi) OpenMultiCase();
                    else OpenSingleCase();
                };
                ScrollView.AddButton(againBtn);
            }

            // New items are listed rarest first, using GetRarityRank in descending order.
            foreach (var def in toGrant.OrderByDescending(i => GamblingSaveData.GetRarityRank(i.Rarity)))
            {
                string displayName = FormatItem(def);
                ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                    "<color=#44FF44>NEW!</color> " + displayName));
            }

            // A single open produces at most one item, so the sold line appears only when that one
            // roll was a duplicate. repGained is then exactly its sell value.
            if (!multi)
            {
                if (toSell.Count == 1)
                {
                        var def = toSell[0];
                        string displayName = FormatItem(def);
                        ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                        displayName + " " + "<color=#888888>duplicate, sold for</color> " +
                        string.Format("<color={0}>+{1} REP</color>", COLOR_REP, repGained)));
                }
            }
            else
            {
                // In a batch, the summary line counts all sold copies. For example, 3 sold
                // duplicates read "3 duplicates sold for +N REP", and exactly 1 drops the plural
                // "s".
                if (toGrant.Count == 0)
                    ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton("<color=#888888>No new items this time.</color>"));

                if (toSell.Count > 0)
                {
                    ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                                string.Format("{0} duplicate{1} sold for ", toSell.Count, toSell.Count > 1 ? "s" : "") +
                                string.Format("<color={0}>+{1} REP</color>", COLOR_REP, repGained)));
                    if (!quickOpenEnabled)
                    {
                        AddDivider("Sold");
                        // Groups sold copies by id so each item appears once with a count. Groups
                        // are ordered rarest first, then by name. Each row's value is its unit
                        // sell value times its count, such as 2 copies at 15 giving +30.
                        var sellGroups = toSell
                            .GroupBy(d => d.Id)
                            .Select(g => new { Def = g.First(), Count = g.Count() })
                            .OrderByDescending(g => GamblingSaveData.GetRarityRank(g.Def.Rarity))
                            .ThenBy(g => g.Def.DisplayName);
                        foreach (var g in sellGroups)
                        {
                            int groupSellValue = GamblingManager.GetSellValue(g.Def.Rarity) * g.Count;
                            string countStr = g.Count > 1 ? $" x{g.Count}" : "";
                            ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(
                                $"{FormatItem(g.Def)}{countStr} <color={COLOR_DESC}>(+{groupSellValue} REP)</color>"));
                        }
                    }
                }
            }

            // Announce rare single-case results in chat.
            if (!multi && results.Count > 0)
            {
                // Uses the rolled tier from the first result, not the effect's own Rarity. The
                // name falls back to Unknown Item when the roll produced no effect. The message is
                // posted only when the chat UI exists and the ShowChatMessages config value is on.
                var (chatTier, chatEffect) = results[0];
                if (chatTier == RewardTier.Epic || chatTier == RewardTier.Legendary || chatTier == RewardTier.Mythic)
                {
                    string itemName = chatEffect != null ? chatEffect.DisplayName : "Unknown Item";
                    string chatMessage = chatTier == RewardTier.Mythic
                        ? "<color=white>- MYTHIC - " + itemName + " has been unboxed!</color>"
                        : chatTier == RewardTier.Legendary
                        ? "You opened a <color=yellow>LEGENDARY " + itemName + "</color>"
                        : "You opened a <color=red>EPIC " + itemName + "</color>";
                    // The chat UI may not exist yet.
                    ChatUI chat = ChatUI.Instance;
                    if (chat != null && GamblingPlugin.ShowChatMessages.Value) chat.AddMessage(chatMessage);
                }
            }
        }

        /// <summary>
        /// Wraps the rarity label and name in the rarity colour. Mythic gets a starred label, and
        /// every other tier prints its enum name in brackets, such as "[Rare] Name".
        /// </summary>
        string FormatItem(EffectDefinition def)
        {
            string rarityLabel = def.Rarity == RewardTier.Mythic ? "* MYTHIC *" : $"[{def.Rarity}]";
            return "<color=" + GetRarityColor(def.Rarity) + ">" + rarityLabel + " " + def.DisplayName + "</color>";
        }

        /// <summary>
        /// Maps each tier to a rich-text colour. Epic and Rare reuse the negative and inventory
        /// constants, and any unlisted tier falls back to white.
        /// </summary>
        internal static string GetRarityColor(RewardTier rarity)
        {
            switch (rarity)
            {
                case RewardTier.Legendary: return "#FFD700";
                case RewardTier.Epic: return COLOR_NEGATIVE;
                case RewardTier.Rare: return COLOR_INVENTORY;
                case RewardTier.Common: return "#4488FF";
                case RewardTier.Mythic: return "#FFFFFF";
                case RewardTier.Special: return "#44FF88";
                default: return "#FFFFFF";
            }
        }

        /// <summary>
        /// Counts owned effects per rarity from registry lookups, skipping ids the registry does
        /// not return. It then adds one browse button per non-empty rarity, from Special and Mythic
        /// down to Common. The empty message checks the raw owned-id count, not the counted totals.
        /// </summary>
        void ShowInventory()
        {
            currentScreen = AppScreen.Inventory;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backBtn);

            AddHeader("Inventory");

            var save = GamblingSaveData.Instance;
            SimplePhoneButton slotsInfo = PhoneUIUtility.CreateSimpleButton(
                string.Format("Equipped: {0}/{1}", save.EquippedEffectCount, GamblingSaveData.MaxEquipped) +
                string.Format("   Mythics: {0}/{1}", save.EquippedMythicCount, GamblingSaveData.MaxMythics));
            ScrollView.AddButton(slotsInfo);

            SimplePhoneButton inventoryWindowBtn = PhoneUIUtility.CreateSimpleButton(
                "<color=#CC44FF>Open inventory window</color> <color=#888888>(" + InventoryUI.KeyHint + ")</color>");
            inventoryWindowBtn.OnConfirm += () => InventoryUI.Open();
            ScrollView.AddButton(inventoryWindowBtn);

            if (GamblingSaveData.Instance.OwnedEffectIds.Count == 0)
            {
                AddDescription("No items owned yet. Open a case!");
            }
            else
            {
                int commonCount = 0, rareCount = 0, epicCount = 0, legendaryCount = 0,
                    mythicCount = 0, specialCount = 0;

                foreach (var id in GamblingSaveData.Instance.OwnedEffectIds)
                {
                    var def = EffectRegistry.Get(id);
                    if (def == null) continue;
                    switch (def.Rarity)
                    {
                        case RewardTier.Common: commonCount++; break;
                        case RewardTier.Rare: rareCount++; break;
                        case RewardTier.Epic: epicCount++; break;
                        case RewardTier.Legendary: legendaryCount++; break;
                        case RewardTier.Mythic: mythicCount++; break;
                        case RewardTier.Special: specialCount++; break;
                    }
                }

                AddDivider("Browse by Rarity");

                if (specialCount > 0)
                {
                    var specialBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("<color=#44FF88>[Special] — {0} item{1}</color>",
                            specialCount, specialCount > 1 ? "s" : ""));
                    specialBtn.OnConfirm += () => ShowInventoryRarity(RewardTier.Special);
                    ScrollView.AddButton(specialBtn);
                }

                if (mythicCount > 0)
                {
                    var mythicBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("<color=#FFFFFF>[Mythic] — {0} item{1}</color>",
                            mythicCount, mythicCount > 1 ? "s" : ""));
                    mythicBtn.OnConfirm += () => ShowInventoryRarity(RewardTier.Mythic);
                    ScrollView.AddButton(mythicBtn);
                }

                if (legendaryCount > 0)
                {
                    // Equipped counts are computed from EquippedEffectIds for each rarity section.
                    // Ids the registry does not know are ignored, matching how the owned counts
                    // are taken.
                    int equippedLegendary = GamblingSaveData.Instance.EquippedEffectIds
                        .Select(id => EffectRegistry.Get(id))
                        .Where(d => d != null && d.Rarity == RewardTier.Legendary)
                        .Count();
                    string equippedStr = equippedLegendary > 0
                        ? string.Format(" <color=#44FF44>({0} equipped)</color>", equippedLegendary)
                        : "";
                    var legendaryBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("<color=#FFD700>[Legendary] — {0} item{1}</color>{2}",
                            legendaryCount, legendaryCount > 1 ? "s" : "", equippedStr));
                    legendaryBtn.OnConfirm += () => ShowInventoryRarity(RewardTier.Legendary);
                    ScrollView.AddButton(legendaryBtn);
                }

                if (epicCount > 0)
                {
                    int equippedEpic = GamblingSaveData.Instance.EquippedEffectIds
                        .Select(id => EffectRegistry.Get(id))
                        .Where(d => d != null && d.Rarity == RewardTier.Epic)
                        .Count();
                    string equippedStr = equippedEpic > 0
                        ? string.Format(" <color=#44FF44>({0} equipped)</color>", equippedEpic)
                        : "";
                    var epicBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("<color=#FF4444>[Epic] — {0} item{1}</color>{2}",
                            epicCount, epicCount > 1 ? "s" : "", equippedStr));
                    epicBtn.OnConfirm += () => ShowInventoryRarity(RewardTier.Epic);
                    ScrollView.AddButton(epicBtn);
                }

                if (rareCount > 0)
                {
                    int equippedRare = GamblingSaveData.Instance.EquippedEffectIds
                        .Select(id => EffectRegistry.Get(id))
                        .Where(d => d != null && d.Rarity == RewardTier.Rare)
                        .Count();
                    string equippedStr = equippedRare > 0
                        ? string.Format(" <color=#44FF44>({0} equipped)</color>", equippedRare)
                        : "";
                    var rareBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("<color=#CC44FF>[Rare] — {0} item{1}</color>{2}",
                            rareCount, rareCount > 1 ? "s" : "", equippedStr));
                    rareBtn.OnConfirm += () => ShowInventoryRarity(RewardTier.Rare);
                    ScrollView.AddButton(rareBtn);
                }

                if (commonCount > 0)
                {
                    int equippedCommon = GamblingSaveData.Instance.EquippedEffectIds
                        .Select(id => EffectRegistry.Get(id))
                        .Where(d => d != null && d.Rarity == RewardTier.Common)
                        .Count();
                    string equippedStr = equippedCommon > 0
                        ? string.Format(" <color=#44FF44>({0} equipped)</color>", equippedCommon)
                        : "";
                    var commonBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("<color=#4488FF>[Common] — {0} item{1}</color>{2}",
                            commonCount, commonCount > 1 ? "s" : "", equippedStr));
                    commonBtn.OnConfirm += () => ShowInventoryRarity(RewardTier.Common);
                    ScrollView.AddButton(commonBtn);
                }
            }
        }

        /// <summary>
        /// Lists owned effects of one rarity, sorted by DisplayName. Each row shows NEW, Equipped
        /// and trigger tags. Confirming a row records the selection so the item screen's Back can
        /// return to the same row.
        /// </summary>
        void ShowInventoryRarity(RewardTier rarity)
        {
            currentScreen = AppScreen.Inventory;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowInventory();
            ScrollView.AddButton(backBtn);

            string rarityColor = GetRarityColor(rarity);

            AddHeader($"{rarity} Effects");

            var items = GamblingSaveData.Instance.OwnedEffectIds
                .Select(id => EffectRegistry.Get(id))
                .Where(def => def != null && def.Rarity == rarity)
                .OrderBy(def => def.DisplayName);

            foreach (var def in items)
            {
                string equippedTag = GamblingSaveData.Instance.IsEquipped(def.Id) ? " <color=#44FF44>(Equipped)</color>" : "";
                string triggerDesc = GetTriggerDescription(def.Trigger);

                string newTag = def.IsNew ? " <color=#8B8000>[NEW]</color>" : "";

                string entryText = "<color=" + rarityColor + ">" + def.DisplayName + "</color>" + newTag + equippedTag + " <color=#888888>" + triggerDesc + "</color>";

                SimplePhoneButton itemBtn = PhoneUIUtility.CreateSimpleButton(entryText);
                itemBtn.OnConfirm += () =>
                {
                    savedInventoryIndex = ScrollView.SelectedIndex;
                    ShowItemConfirm(def);
                };
                ScrollView.AddButton(itemBtn);
            }
        }

        /// <summary>
        /// Gives the suffix shown after an item name. Any trigger without a case here gets an empty
        /// string, so the row simply shows no trigger text.
        /// </summary>
        internal static string GetTriggerDescription(EffectTrigger trigger)
        {
            switch (trigger)
            {
                case EffectTrigger.Looping: return "— always on";
                case EffectTrigger.OnSpray: return "— on graffiti";
                case EffectTrigger.OnSprayAttempt: return "— on spray press";
                case EffectTrigger.OnJump: return "— on jump";
                case EffectTrigger.OnLand: return "— on land";
                case EffectTrigger.OnWallPlant: return "— on wall plant";
                case EffectTrigger.OnBoostTrick: return "— on boost trick";
                case EffectTrigger.OnBoost: return "— on boost";
                case EffectTrigger.OnBoostLooping: return "— while boosting";
                case EffectTrigger.OnSlide: return "— on slide";
                case EffectTrigger.OnGraceEnd: return "— on grace end";
                case EffectTrigger.OnGraceStart: return "— on grace start";
                case EffectTrigger.OnGraceStartLooping: return "— during grace";
                case EffectTrigger.OnDeath: return "— on death";
                case EffectTrigger.OnEmote: return "— on emote";
                case EffectTrigger.OnGrind: return "— on grind start";
                case EffectTrigger.OnGrindLooping: return "— while grinding";
                case EffectTrigger.OnManual: return "— on manual";
                case EffectTrigger.OnComboBank: return "— on combo bank";
                default: return "";
            }
        }

        /// <summary>
        /// Builds the actions for one effect. Equipped items offer only Unequip, and sellable ones
        /// also show a note that they must be unequipped first. Unequipped items offer Equip when
        /// EquipBlockReason returns null; otherwise the returned text is shown as a row with no
        /// action. Special and Mythic items can never be sold.
        /// </summary>
        void ShowItemConfirm(EffectDefinition def)
        {
            savedInventoryIndex = ScrollView.SelectedIndex;
            currentScreen = AppScreen.ItemConfirm;
            currentConfirmDef = def;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            // Returns to the rarity list and restores the row that opened this screen.
            backBtn.OnConfirm += () => { ShowInventoryRarity(def.Rarity); RestoreIndex(savedInventoryIndex); };
            ScrollView.AddButton(backBtn);

            string rarityColor = GetRarityColor(def.Rarity);
            SimplePhoneButton nameBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("<color={0}>[{1}] {2}</color>", rarityColor, def.Rarity, def.DisplayName));
            ScrollView.AddButton(nameBtn);

            bool isEquipped = GamblingSaveData.Instance.IsEquipped(def.Id);

            if (isEquipped)
            {
                SimplePhoneButton unequipBtn = PhoneUIUtility.CreateSimpleButton("Unequip");
                // After Unequip or Equip the top inventory screen is rebuilt, so its equipped
                // counts and slot totals show the change.
                unequipBtn.OnConfirm += () =>
                {
                    GamblingSaveData.Instance.Unequip(def.Id);
                    ShowInventory();
                    RestoreIndex(savedInventoryIndex);
                };
                ScrollView.AddButton(unequipBtn);

                if (def.Rarity != RewardTier.Special && def.Rarity != RewardTier.Mythic)
                {
                    SimplePhoneButton unequipToSellBtn = PhoneUIUtility.CreateSimpleButton("Unequip to sell this item.");
                    ScrollView.AddButton(unequipToSellBtn);
                }
            }
            else
            {
                string block = GamblingSaveData.Instance.EquipBlockReason(def.Id);
                if (block == null)
                {
                    SimplePhoneButton equipBtn = PhoneUIUtility.CreateSimpleButton("Equip");
                    equipBtn.OnConfirm += () =>
                    {
                        GamblingSaveData.Instance.TryEquip(def.Id);
                        ShowInventory();
                        RestoreIndex(savedInventoryIndex);
                    };
                    ScrollView.AddButton(equipBtn);
                }
                else
                {
                    ScrollView.AddButton(PhoneUIUtility.CreateSimpleButton(block));
                }

                if (def.Rarity == RewardTier.Special || def.Rarity == RewardTier.Mythic)
                {
                    SimplePhoneButton noSellBtn = PhoneUIUtility.CreateSimpleButton(
                        "<color=#FF4444>This item cannot be sold.</color>");
                    ScrollView.AddButton(noSellBtn);
                }
                else
                {
                    int sellValue = GamblingManager.GetSellValue(def.Rarity);
                    SimplePhoneButton sellBtn = PhoneUIUtility.CreateSimpleButton(
                        string.Format("Sell for {0} REP", sellValue));
                    // Uses the text-input prompt as a yes/no dialog. Its validator accepts any
                    // text, so OK always sells. The sell value is captured when this screen is
                    // built, and the handler removes the effect before adding that value to Rep.
                    sellBtn.OnConfirm += () =>
                    {
                        BombRushMP.Mono.Runtime.TextInput.Instance.ShowOkCancel(
                            (text) =>
                            {
                                GamblingSaveData.Instance.RemoveEffect(def.Id);
                                GamblingManager.Rep += sellValue;
                                ShowInventory();
                            },
                            (text) => { },
                            (text) => true,
                            string.Format("Sell {0} for {1} REP? This cannot be undone.", def.DisplayName, sellValue),
                            1,
                            "",
                            "");
                    };
                    ScrollView.AddButton(sellBtn);
                }
            }
        }

        /// <summary>
        /// Rewrites the tracked REP label in place. It does nothing when there is no app instance,
        /// no label yet, or no text component. The case count uses integer division, as on the main
        /// menu.
        /// </summary>
        public static void RefreshRepDisplay()
        {
            if (Instance == null) return;
            if (Instance.repDisplayButton == null) return;
            var txt = Instance.repDisplayButton.GetComponentInChildren<TextMeshProUGUI>();
            if (txt != null)
            {
                int casesAvailable = GamblingManager.Rep / GamblingManager.SpinCost;
                txt.text = string.Format(
                    "<color={0}>REP: {1} ({2} cases)</color>",
                    COLOR_REP, GamblingManager.Rep, casesAvailable
                );
            }
        }

        /// <summary>
        /// Only one redeem may run at a time. A second request shows a wait notice and returns
        /// without starting a new request.
        /// </summary>
        void StartRedeem(string code)
        {
            if (redeemInProgress)
            {
                ShowRedeemScreen("<color=#888888>Already redeeming a code, hang on...</color>");
                return;
            }
            // Run on the plugin so the redeem keeps going when the phone app is closed.
            GamblingPlugin.Instance.StartCoroutine(RedeemCodeCoroutine(code));
        }

        /// <summary>
        /// Unity runs a coroutine synchronously up to its first yield, so redeemInProgress is set
        /// before StartRedeem returns. The code and device id are URL-escaped before being added to
        /// the query. Any result other than Success leaves json null, and the request's error text
        /// is kept for the log. The using block disposes the request only after the body has been
        /// read into a string.
        /// </summary>
        IEnumerator RedeemCodeCoroutine(string code)
        {
            redeemInProgress = true;

            ShowRedeemScreen("Redeeming...",
                "<color=#888888>You can close the phone, the reward is still applied.</color>");

            string machineId = SystemInfo.deviceUniqueIdentifier;
            string url = RedeemUrl +
                "?key=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(code) +
                string.Format("&machineId={0}&v={1}",
                    UnityEngine.Networking.UnityWebRequest.EscapeURL(machineId), RedeemProtocolVersion);

            string json = null;
            string error = null;

            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                request.timeout = RedeemTimeoutSeconds;
                yield return request.SendWebRequest();

                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                    json = request.downloadHandler.text;
                else
                    error = request.error;
            }

            // The finally block runs even if ApplyRedeemResponse throws after granting part of a
            // reward. That way the guard is always cleared and whatever reached the save data is
            // written.
            string message;
            try
            {
                if (json == null)
                {
                    // Network error, timeout, or a non-2xx status.
                    Debug.LogWarning("[BRCGambling] Redeem request failed: " + error + " (support ID " + SupportId + ")");
                    message = "<color=#FF4444>Network error or timeout. Try again later.</color>\n" + SupportHint;
                }
                else
                {
                    message = ApplyRedeemResponse(json);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("[BRCGambling] Redeem failed (support ID " + SupportId + "). Response: " + json + "\n" + e);
                message = "<color=#FF4444>Something went wrong. Check your inventory/REP.</color>\n" + SupportHint;
            }
            finally
            {
                // Always persist any reward that was applied.
                redeemInProgress = false;
                GamblingSaveData.Instance?.Save();
            }

            // Keep phone-open redeems on the redeem screen, otherwise a close/reopen can make the
            // result look completely missing even though the reward saved.
            if (currentScreen == AppScreen.Redeem)
            {
                ShowRedeemScreen(message);
            }

            // With the phone closed, tell the player through chat; the chat UI may not exist yet.
            if (!isActiveAndEnabled)
                ChatUI.Instance?.AddMessage(message);
        }

        /// <summary>
        /// Each argument becomes one or more rows. Null or empty arguments are skipped, and
        /// embedded newlines split into separate rows: "A\nB" gives two rows. Empty pieces from
        /// doubled newlines are dropped.
        /// </summary>
        void ShowRedeemScreen(params string[] lines)
        {
            currentScreen = AppScreen.Redeem;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backBtn);

            AddHeader("Redeem Code");
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                // Each line of a multi-line message is its own wrapping row, the same way AddDescription wraps one
                foreach (string part in line.Split('\n')) if (part.Length > 0) AddWrapped(part);
            }
        }

        /// <summary>
        /// Same sizing as AddDescription, but without the grey colour, so a message keeps its own
        /// color tags. ForceMeshUpdate is needed before preferredHeight is read.
        /// </summary>
        void AddWrapped(string text)
        {
            var btn = PhoneUIUtility.CreateSimpleButton(text);
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (txt != null)
            {
                txt.enableWordWrapping = true;
                txt.ForceMeshUpdate();
                var rt = btn.GetComponent<RectTransform>();
                if (rt != null) rt.sizeDelta = new Vector2(rt.sizeDelta.x, txt.preferredHeight + 16f);
            }
            ScrollView.AddButton(btn);
        }

        // First characters of the per-install id, so it reads the same every time a player reports it
        static string SupportId
        {
            get
            {
                // A null device id becomes empty. Ids longer than eight characters are cut to the
                // first eight and upper-cased, so "abcdef123456" reads "ABCDEF12". Shorter ids are
                // kept whole.
                string id = SystemInfo.deviceUniqueIdentifier ?? "";
                return (id.Length > 8 ? id.Substring(0, 8) : id).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Built again on every read, so it always carries the current SupportId.
        /// </summary>
        static string SupportHint =>
            "<color=#888888>Never got your reward? Send Bramblefox the code and your Support ID: </color>" +
            "<color=" + COLOR_REDEEM + ">" + SupportId + "</color>";

        /// <summary>Validates the response, grants it, and returns the message to show.</summary>
        string ApplyRedeemResponse(string json)
        {
            // Checks are plain substring tests on the raw reply, in this order. An error marker
            // anywhere in the text wins over a success flag, and needs_support is tested first.
            if (json.Contains("needs_support"))
                return "<color=#FF4444>This reward couldn't be delivered automatically.</color>\n" + SupportHint;
            if (json.Contains("already_redeemed"))
                return "<color=#FF4444>This code has already been used.</color>";
            if (json.Contains("update_required"))
                return "<color=#FF4444>This code needs the latest version of the mod. Update it and try again.</color>";
            if (json.Contains("invalid_key"))
                return "<color=#FF4444>Invalid code.</color>";

            // Success requires the exact text "success":true with no spaces around the colon. Any
            // other shape is logged and reported as a generic failure, without granting anything.
            if (!json.Contains("\"success\":true"))
            {
                Debug.LogWarning("[BRCGambling] Unexpected redeem response: " + json);
                return "<color=#FF4444>Something went wrong. Try again.</color>";
            }

            // A claim id keeps a retried success from granting twice.
            string claimId = ExtractJsonString(json, "claimId");
            // If the claim id is already recorded as paid, nothing is granted again. Replies
            // without a claim id skip this check.
            if (claimId != null && RedeemClaims.IsPaid(claimId))
            {
                // Already applied. Make sure the local record agrees with the script, then stop.
                RedeemClaims.ConfirmAll();
                return "<color=#888888>You already received this reward.</color>";
            }

            // GrantRedeemPurpose applies the reward immediately. A null return means no recognised
            // purpose matched and nothing was granted.
            string granted = GrantRedeemPurpose(json);
            if (granted == null)
            {
                // A purpose this build doesn't know about.
                Debug.LogWarning("[BRCGambling] Redeem succeeded with an unknown purpose: " + json);
                return "<color=#FF4444>This code needs the latest version of the mod. Update it and redeem it again.</color>";
            }

            // Saving first means the reward is on disk before the claim is recorded as paid.
            // Replies without a claim id are granted but leave no record, so the paid check cannot
            // catch a repeat of them.
            if (claimId != null)
            {
                GamblingSaveData.Instance.Save();   // rep/items must be on disk before claiming it
                RedeemClaims.MarkPaid(claimId);
                RedeemClaims.ConfirmAll();
            }
            return granted;
        }

        /// <summary>
        /// Pulls a non-empty string value for a field, allowing spaces around the colon. For
        /// example, {"claimId" : "c1"} gives "c1". A missing field, an empty value or a value
        /// containing a quote gives null.
        /// </summary>
        static string ExtractJsonString(string json, string field)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                json, "\"" + field + "\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>Returns the message for a known purpose, or null if this build doesn't know it.</summary>
        string GrantRedeemPurpose(string json)
        {
            if (HasPurpose(json, "rep_200"))
            {
                GamblingManager.Rep += 200;
                return "<color=#44FF44>Code redeemed! +200 REP!</color>";
            }
            if (HasPurpose(json, "rep_10000"))
            {
                GamblingManager.Rep += 10000;
                return "<color=#44FF44>Code redeemed! +10000 REP!</color>";
            }
            if (HasPurpose(json, "rep_2000"))
            {
                GamblingManager.Rep += 2000;
                return "<color=#44FF44>Code redeemed! +2000 REP!</color>";
            }
            if (HasPurpose(json, "rep_5000_halloween"))
            {
                GamblingManager.Rep += 5000;
                return "<color=#FF8800>Happy Halloween! +5000 REP!</color>";
            }
            // Item purposes add the effect when it is not owned. If it is owned, the given REP
            // amount is paid instead, so a repeated item code still yields something.
            if (HasPurpose(json, "mythic_crown"))
            {
                return GrantItem("mythic_crown", 10000, "#FFFFFF",
                    "* MYTHIC * Mythic Crown added to inventory!",
                    "You already own the crown! +10,000 REP instead.");
            }
            if (HasPurpose(json, "special_bday_hat"))
            {
                return GrantItem("special_bday_hat", 5000, "#44FF88",
                    "[Special] Birthday Hat added to inventory!",
                    "You already have the Birthday Hat! +5000 REP instead.");
            }
            if (HasPurpose(json, "special_badge"))
            {
                return GrantItem("special_badge", 5000, "#44FF88",
                    "[Special] ELREVAN Badge added to inventory!",
                    "You already have the badge! +5000 REP instead.");
            }
            if (HasPurpose(json, "special_glasses"))
            {
                return GrantItem("special_glasses", 5000, "#44FF88",
                    "[Special] Glasses added to inventory!",
                    "You already have the glasses! +5000 REP instead.");
            }
            if (HasPurpose(json, "mythic_pumpkin"))
            {
                return GrantItem("mythic_pumpkin", 5000, "#FF8800",
                    "[Mythic] Jack O'Lantern added to inventory!",
                    "You already have the Jack O'Lantern! +5000 REP instead.");
            }
            if (HasPurpose(json, "mythic_skull"))
            {
                return GrantItem("mythic_skull", 5000, "#AAAAAA",
                    "[Mythic] Skull Mask added to inventory!",
                    "You already have the Skull Mask! +5000 REP instead.");
            }

            // A redemption that grants any item that exists in the registry, by exact id.
            var itemMatch = System.Text.RegularExpressions.Regex.Match(json, "\"purpose\":\"item:([A-Za-z0-9_]+)\"");
            if (itemMatch.Success)
            {
                EffectDefinition def = EffectRegistry.Get(itemMatch.Groups[1].Value);
                if (def != null)
                {
                    int sellValue = GamblingManager.GetSellValue(def.Rarity);
                    return GrantItem(def.Id, sellValue, GetRarityColor(def.Rarity),
                        $"[{def.Rarity}] {def.DisplayName} added to inventory!",
                        $"You already have {def.DisplayName}! +{sellValue} REP instead.");
                }
            }

            // Settable REP redemption. Digits only, so it can't be talked into a fractional or exponent form.
            var repMatch = System.Text.RegularExpressions.Regex.Match(json, "\"purpose\":\"rep:([0-9]{1,10})\"");
            if (repMatch.Success && int.TryParse(repMatch.Groups[1].Value, out int repGrant) && repGrant > 0)
            {
                // Returning null here reports the code as needing an update, with no REP granted.
                if (repGrant > MaxRedeemRep) return null;   // cap it; see MaxRedeemRep above
                // The sum is done in long and capped at int.MaxValue. For example, Rep
                // 2,000,000,000 plus 1,000,000,000 gives 2,147,483,647 instead of wrapping
                // negative.
                GamblingManager.Rep = (int)System.Math.Min((long)GamblingManager.Rep + repGrant, int.MaxValue);
                return $"<color={COLOR_POSITIVE}>Code redeemed! +{repGrant:N0} REP!</color>";
            }

            return null;
        }

        /// <summary>
        /// Matches only the exact compact form "purpose":"name", with no spaces, and only a
        /// complete name because of the trailing quote.
        /// </summary>
        static bool HasPurpose(string json, string purpose) => json.Contains("\"purpose\":\"" + purpose + "\"");

        /// <summary>
        /// Returns the coloured message for whichever branch ran. An owned item is never added
        /// twice; the player gets repIfOwned REP instead.
        /// </summary>
        string GrantItem(string effectId, int repIfOwned, string color, string addedText, string ownedText)
        {
            if (!GamblingSaveData.Instance.OwnedEffectIds.Contains(effectId))
            {
                GamblingSaveData.Instance.AddEffect(effectId);
                return "<color=" + color + ">" + addedText + "</color>";
            }
            GamblingManager.Rep += repIfOwned;
            return "<color=" + color + ">" + ownedText + "</color>";
        }

        /// <summary>
        /// Any overlay left from a previous round is cleaned up first. The bet is re-clamped
        /// against current Rep: with Rep 500 and a remembered bet of 800, it becomes 500.
        /// </summary>
        void ShowBlackjackBet()
        {
            currentScreen = AppScreen.BlackjackBet;

            if (currentBlackjackOverlay != null)
            {
                currentBlackjackOverlay.Cleanup();
                currentBlackjackOverlay = null;
            }

            currentBet = Mathf.Clamp(currentBet, MinBet, Mathf.Min(MaxBet, GamblingManager.Rep));

            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backBtn);

            AddHeader("Blackjack");

            SimplePhoneButton repDisplay = PhoneUIUtility.CreateSimpleButton(
                string.Format("Your REP: {0}", GamblingManager.Rep)
            );
            ScrollView.AddButton(repDisplay);

            SimplePhoneButton betDisplay = PhoneUIUtility.CreateSimpleButton(
                string.Format("Bet: {0} REP", currentBet)
            );
            ScrollView.AddButton(betDisplay);

            SimplePhoneButton incButton = PhoneUIUtility.CreateSimpleButton(
                string.Format("<color={0}>+ {1} REP</color>", COLOR_POSITIVE, BetIncrement)
            );
            // Each step re-clamps to the lower of MaxBet and Rep. With bet 60 and Rep 70, + gives
            // min(80, 70) = 70. The screen is rebuilt and the cursor returned to the same button.
            incButton.OnConfirm += () =>
            {
                PlaySelectSFX();
                int savedIdx = ScrollView.SelectedIndex;
                currentBet = Mathf.Min(currentBet + BetIncrement, Mathf.Min(MaxBet, GamblingManager.Rep));
                ShowBlackjackBet();
                RestoreIndex(savedIdx);
            };
            ScrollView.AddButton(incButton);

            SimplePhoneButton decButton = PhoneUIUtility.CreateSimpleButton(
                string.Format("<color={0}>- {1} REP</color>", COLOR_NEGATIVE, BetIncrement)
            );
            // Only the lower bound applies here: bet 70 minus 20 gives max(50, 60) = 60.
            decButton.OnConfirm += () =>
            {
                PlaySelectSFX();
                int savedIdx = ScrollView.SelectedIndex;
                currentBet = Mathf.Max(currentBet - BetIncrement, MinBet);
                ShowBlackjackBet();
                RestoreIndex(savedIdx);
            };
            ScrollView.AddButton(decButton);

            SimplePhoneButton customBtn = PhoneUIUtility.CreateSimpleButton(
                "<color=#888888>Enter custom bet</color>"
            );
            // The validator accepts only MinBet..MaxBet. The OK handler also clamps to Rep, so
            // entering 5000 with Rep 1200 sets the bet to 1200.
            customBtn.OnConfirm += () =>
            {
                BombRushMP.Mono.Runtime.TextInput.Instance.ShowOkCancel(
                    (text) =>
                    {
                        int amount;
                        if (int.TryParse(text, out amount))
                        {
                            currentBet = Mathf.Clamp(amount, MinBet, Mathf.Min(MaxBet, GamblingManager.Rep));
                            ShowBlackjackBet();
                        }
                    },
                    (text) => { },
                    (text) => { int a; return int.TryParse(text, out a) && a >= MinBet && a <= MaxBet; },
                    string.Format("Enter bet amount ({0} - {1} REP).", MinBet, MaxBet),
                    6,
                    currentBet.ToString(),
                    currentBet.ToString()
                );
            };
            ScrollView.AddButton(customBtn);

            // DEAL appears only when Rep covers MinBet. Pressing it checks Rep against the actual
            // bet again. The stake is taken from Rep before dealing, so every outcome in
            // HandleBlackjackEnd pays back a total, not a difference.
            if (GamblingManager.Rep >= MinBet)
            {
                SimplePhoneButton playBtn = PhoneUIUtility.CreateSimpleButton(
                    "<color=" + COLOR_REP + ">DEAL</color>"
                );
                playBtn.OnConfirm += () =>
                {
                    if (GamblingManager.Rep < currentBet) return;
                    PlayConfirmSFX();
                    savedBlackjackBetIndex = ScrollView.SelectedIndex;
                    GamblingManager.Rep -= currentBet;
                    currentBlackjackGame = new BlackjackGame();
                    currentBlackjackGame.StartGame(currentBet);
                    ShowBlackjackGame();
                };
                ScrollView.AddButton(playBtn);
            }
            else
            {
                SimplePhoneButton notEnough = PhoneUIUtility.CreateSimpleButton(
                    "<color=#FF4444>Not enough REP to play!</color>"
                );
                ScrollView.AddButton(notEnough);
            }
        }

        /// <summary>
        /// Input is blocked while the opening deal animates. When it finishes, a round already
        /// decided by the deal goes straight to HandleBlackjackEnd; otherwise Hit and Stand are
        /// offered.
        /// </summary>
        void ShowBlackjackGame()
        {
            currentScreen = AppScreen.BlackjackGame;
            blackjackAnimating = true;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton dealing = PhoneUIUtility.CreateSimpleButton("Dealing cards...");
            ScrollView.AddButton(dealing);

            currentBlackjackOverlay = BlackjackOverlay.Create(this, currentBlackjackGame, () =>
            {
                blackjackAnimating = false;
                if (currentBlackjackGame.Result != BlackjackResult.None)
                {
                    HandleBlackjackEnd();
                }
                else
                {
                    ShowBlackjackActions();
                }
            });
        }

        void ShowBlackjackActions()
        {
            ScrollView.RemoveAllButtons();

            SimplePhoneButton hitBtn = PhoneUIUtility.CreateSimpleButton("Hit");
            // Hit updates the game first, then lets the overlay animate the new card. Depending on
            // the resulting state, it either ends the round or rebuilds these buttons.
            hitBtn.OnConfirm += () =>
            {
                if (blackjackAnimating) return;
                blackjackAnimating = true;
                currentBlackjackGame.Hit();

                currentBlackjackOverlay.TriggerHit(() =>
                {
                    blackjackAnimating = false;
                    if (currentBlackjackGame.Result != BlackjackResult.None)
                        HandleBlackjackEnd();
                    else
                        ShowBlackjackActions();
                });
            };
            ScrollView.AddButton(hitBtn);

            SimplePhoneButton standBtn = PhoneUIUtility.CreateSimpleButton("Stand");
            standBtn.OnConfirm += () =>
            {
                if (blackjackAnimating) return;
                blackjackAnimating = true;
                // The dealer's hand size is captured before Stand changes it and passed to the
                // overlay together with the finish callback. Stand always ends the round.
                int cardsBefore = currentBlackjackGame.DealerHand.Count;
                currentBlackjackGame.Stand();

                currentBlackjackOverlay.TriggerStand(cardsBefore, () =>
                {
                    HandleBlackjackEnd();
                });
            };
            ScrollView.AddButton(standBtn);
        }

        /// <summary>
        /// Pays out the stake taken at DEAL. For a bet of 100: a blackjack adds 250 (net +150, 1.5x
        /// rounded to an int), a win or dealer bust adds 200 (net +100), and a push returns the
        /// 100. A loss adds nothing. BlackjackNetRep tracks only the net change, and a push changes
        /// no stats.
        /// </summary>
        void HandleBlackjackEnd()
        {
            blackjackAnimating = true;

            BlackjackResult result = currentBlackjackGame.Result;
            int winAmount = 0;

            switch (result)
            {
                case BlackjackResult.PlayerBlackjack:
                    winAmount = Mathf.RoundToInt(currentBlackjackGame.Bet * 1.5f);
                    GamblingManager.Rep += currentBlackjackGame.Bet + winAmount;
                    GamblingSaveData.Instance.BlackjackNetRep += winAmount;
                    break;
                case BlackjackResult.PlayerWin:
                case BlackjackResult.DealerBust:
                    winAmount = currentBlackjackGame.Bet;
                    GamblingManager.Rep += currentBlackjackGame.Bet + winAmount;
                    GamblingSaveData.Instance.BlackjackNetRep += winAmount;
                    break;
                case BlackjackResult.Push:
                    winAmount = 0;
                    GamblingManager.Rep += currentBlackjackGame.Bet;
                    break;
                case BlackjackResult.DealerWin:
                case BlackjackResult.PlayerBust:
                    winAmount = 0;
                    GamblingSaveData.Instance.BlackjackLosses++;
                    GamblingSaveData.Instance.BlackjackNetRep -= currentBlackjackGame.Bet;
                    break;
            }

            // Input stays blocked through the result animation. The overlay is released before the
            // bet screen is rebuilt, and the cursor returns to the DEAL position saved when the
            // round began.
            currentBlackjackOverlay.TriggerResult(result, winAmount, () =>
            {
                blackjackAnimating = false;
                currentBlackjackOverlay.Cleanup();
                currentBlackjackOverlay = null;
                ShowBlackjackBet();
                RestoreIndex(savedBlackjackBetIndex);
            });
        }

        /// <summary>
        /// While the local lobby state is not Idle, only View Current Lobby is offered. Otherwise
        /// hosting buttons create a public or private lobby and open it at once.
        /// </summary>
        void ShowWagerMain()
        {
            currentScreen = AppScreen.WagerMain;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backBtn);

            AddHeader("Wager Race");

            SimplePhoneButton howBtn = PhoneUIUtility.CreateSimpleButton("<color=#99FF99>How wager races work →</color>");
            howBtn.OnConfirm += () => InfoOverlay.Show(this, "HOW WAGER RACES WORK", new[]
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
            ScrollView.AddButton(howBtn);

            if (WagerLobbyManager.State != WagerLobbyState.Idle)
            {
                SimplePhoneButton viewLobby = PhoneUIUtility.CreateSimpleButton("<color=#FF8800>View Current Lobby</color>");
                viewLobby.OnConfirm += () => ShowWagerLobby();
                ScrollView.AddButton(viewLobby);
            }
            else
            {
                AddDivider("Host a Lobby");

                SimplePhoneButton hostPublic = PhoneUIUtility.CreateSimpleButton("Host Public Lobby");
                hostPublic.OnConfirm += () =>
                {
                    WagerSync.CreateLobby(true);
                    ShowWagerLobby();
                };
                ScrollView.AddButton(hostPublic);

                SimplePhoneButton hostPrivate = PhoneUIUtility.CreateSimpleButton("Host Private Lobby");
                hostPrivate.OnConfirm += () =>
                {
                    WagerSync.CreateLobby(false);
                    ShowWagerLobby();
                };
                ScrollView.AddButton(hostPrivate);

                AddDivider("Join a Lobby");

                // A join is offered only when a multiplayer controller exists, a host id is known,
                // the lobby is public and the local player is not already in it. With no
                // controller, the screen explains that multiplayer is needed instead.
                var controller = ClientController.Instance;
                if (controller != null && WagerLobbyManager.HostId != 0 && WagerLobbyManager.IsPublic && !WagerLobbyManager.LocalPlayerInLobby())
                {
                    SimplePhoneButton joinBtn = PhoneUIUtility.CreateSimpleButton("<color=#44FF44>Join Available Public Lobby</color>");
                    joinBtn.OnConfirm += () =>
                    {
                        WagerSync.RequestJoin();
                        ShowWagerLobby();
                    };
                    ScrollView.AddButton(joinBtn);
                }
                else if (controller == null)
                {
                    SimplePhoneButton notAvail = PhoneUIUtility.CreateSimpleButton("<color=#888888>ACN multiplayer required.</color>");
                    ScrollView.AddButton(notAvail);
                }
                else
                {
                    SimplePhoneButton none = PhoneUIUtility.CreateSimpleButton("<color=#888888>No public lobbies available.</color>");
                    ScrollView.AddButton(none);
                }
            }
        }

        void ShowWagerLobby()
        {
            currentScreen = AppScreen.WagerLobby;
            ScrollView.RemoveAllButtons();

            // The lock state is read once while the screen is built. The Back lambda uses this
            // copy, and WagerSync.OnLobbyUpdated rebuilds the screen so the copy is refreshed.
            bool isLocked = WagerLobbyManager.State == WagerLobbyState.Locked;

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton(isLocked ? "Back (lobby stays active)" : "Back");
            // On a locked lobby, Back just leaves the screen and the lobby stays active. On an
            // open lobby, the host is asked to close it and a guest to leave it; any confirmed
            // text proceeds.
            backBtn.OnConfirm += () =>
            {
                if (isLocked)
                {
                    ShowWagerMain();
                }
                else if (WagerLobbyManager.IsHost)
                {
                    BombRushMP.Mono.Runtime.TextInput.Instance.ShowOkCancel(
                        (text) => { WagerSync.CloseLobby(); ShowWagerMain(); },
                        (text) => { },
                        (text) => true,
                        "Close the lobby? This will remove all players and cancel the wager. Type anything to confirm.",
                        1,
                        "",
                        "");
                }
                else
                {
                    BombRushMP.Mono.Runtime.TextInput.Instance.ShowOkCancel(
                        (text) => { WagerSync.LeaveLobby(); ShowWagerMain(); },
                        (text) => { },
                        (text) => true,
                        "Leave the wager lobby? You will need to rejoin to participate. Type anything to confirm.",
                        1,
                        "",
                        "");
                }
            };
            ScrollView.AddButton(backBtn);

            string lobbyType = WagerLobbyManager.IsPublic ? "Public" : "Private";
            string lobbyState = isLocked ? "Locked" : "Open";
            AddHeader($"Wager Lobby — {lobbyState} — {lobbyType}");

            if (isLocked)
            {
                var lp = WagerLobbyManager.GetLocalPlayer();
                string wagerInfo = lp != null && lp.WagerAmount > 0
                    ? string.Format("Your max risk: {0} REP — Lobby Locked!", lp.WagerAmount)
                    : "Lobby Locked!";
                SimplePhoneButton status = PhoneUIUtility.CreateSimpleButton(
                    "<color=#FF8800>" + wagerInfo + "</color>");
                ScrollView.AddButton(status);

                SimplePhoneButton contextHowBtn = PhoneUIUtility.CreateSimpleButton("<color=#99FF99>How to start the grace →</color>");
                contextHowBtn.OnConfirm += () => InfoOverlay.Show(this, "STARTING THE GRACE", new[]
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
                ScrollView.AddButton(contextHowBtn);
            }
            else
            {
                var localPlayer = WagerLobbyManager.GetLocalPlayer();
                string wagerInfo = localPlayer != null && localPlayer.WagerAmount > 0
                    ? string.Format("Your max risk: {0} REP (or less if an opponent wagers less)", localPlayer.WagerAmount)
                    : "Set your wager below to see your risk.";
                SimplePhoneButton status = PhoneUIUtility.CreateSimpleButton(wagerInfo);
                ScrollView.AddButton(status);
            }

            AddDivider("Players");

            // Each player gets a status row. Only the host sees a Kick button, and only under
            // other players' rows.
            foreach (var kvp in WagerLobbyManager.Players)
            {
                WagerPlayer p = kvp.Value;
                string hostTag = p.IsHost ? " <color=#FFD700>[HOST]</color>" : "";
                string readyTag = p.IsReady ? " <color=#44FF44>[READY]</color>" : " <color=#888888>[NOT READY]</color>";
                string wagerStr = p.WagerAmount > 0 ? $"{p.WagerAmount} REP" : "No wager set";

                SimplePhoneButton playerBtn = PhoneUIUtility.CreateSimpleButton(
                    p.DisplayName + hostTag + " — " + wagerStr + readyTag);
                ScrollView.AddButton(playerBtn);

                if (WagerLobbyManager.IsHost && !p.IsHost)
                {
                    // Copies the dictionary key into a local so each kick handler targets its own
                    // player.
                    ushort capturedKey = kvp.Key;
                    SimplePhoneButton kickBtn = PhoneUIUtility.CreateSimpleButton(
                        "<color=#FF4444>Kick " + p.DisplayName + "</color>");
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

            if (WagerLobbyManager.State == WagerLobbyState.Open)
            {
                AddDivider("Your Wager");

                WagerPlayer localP = WagerLobbyManager.GetLocalPlayer();
                int currentWager = localP != null ? localP.WagerAmount : 0;

                SimplePhoneButton setWagerBtn = PhoneUIUtility.CreateSimpleButton(
                    currentWager > 0 ? $"Change Wager ({currentWager} REP)" : "<color=#FF8800>Set Wager (required to ready up)</color>");
                // The validator needs a positive amount no larger than current Rep. The OK handler
                // also requires WagerLobbyManager.CanAffordWager before calling SetWager, so an
                // amount that passes the prompt can still be ignored.
                setWagerBtn.OnConfirm += () =>
                {
                    BombRushMP.Mono.Runtime.TextInput.Instance.ShowOkCancel(
                        (text) =>
                        {
                            int amount;
                            if (int.TryParse(text, out amount) && amount > 0 && WagerLobbyManager.CanAffordWager(amount))
                            {
                                savedWagerLobbyIndex = ScrollView.SelectedIndex;
                                WagerSync.SetWager(amount);
                                ShowWagerLobby();
                                RestoreIndex(savedWagerLobbyIndex);
                            }
                        },
                        (text) => { },
                        (text) => { int a; return int.TryParse(text, out a) && a > 0 && GamblingManager.Rep >= a; },
                        $"Enter wager amount. You have {GamblingManager.Rep} REP.",
                        7,
                        "100",
                        currentWager > 0 ? currentWager.ToString() : "");
                };
                ScrollView.AddButton(setWagerBtn);

                // Ready Up appears only once a positive wager is set. The handler flips the
                // captured ready state and rebuilds the screen.
                if (localP != null && localP.WagerAmount > 0)
                {
                    bool isReady = localP.IsReady;
                    SimplePhoneButton readyBtn = PhoneUIUtility.CreateSimpleButton(
                        isReady ? "<color=#888888>Unready</color>" : "<color=#44FF44>Ready Up</color>");
                    readyBtn.OnConfirm += () =>
                    {
                        savedWagerLobbyIndex = ScrollView.SelectedIndex;
                        WagerSync.SetReady(!isReady);
                        ShowWagerLobby();
                        RestoreIndex(savedWagerLobbyIndex);
                    };
                    ScrollView.AddButton(readyBtn);
                }
                else if (localP != null)
                {
                    AddDescription("Set a wager to ready up.");
                }

                if (WagerLobbyManager.IsHost)
                {
                    AddDivider("Host Controls");

                    SimplePhoneButton togglePublic = PhoneUIUtility.CreateSimpleButton(
                        WagerLobbyManager.IsPublic ? "Make Private" : "Make Public");
                    togglePublic.OnConfirm += () =>
                    {
                        savedWagerLobbyIndex = ScrollView.SelectedIndex;
                        WagerSync.TogglePublic();
                        ShowWagerLobby();
                        RestoreIndex(savedWagerLobbyIndex);
                    };
                    ScrollView.AddButton(togglePublic);

                    // Locking needs at least two players, all ready. A host alone and ready gives
                    // false and shows "1/1 ready", so the lock button cannot appear.
                    bool allReady = WagerLobbyManager.Players.Count > 1;
                    foreach (var kvp in WagerLobbyManager.Players)
                        if (!kvp.Value.IsReady) { allReady = false; break; }

                    if (allReady)
                    {
                        SimplePhoneButton lockBtn = PhoneUIUtility.CreateSimpleButton("<color=#FF8800>Lock Lobby & Start Wager Race</color>");
                        lockBtn.OnConfirm += () =>
                        {
                            WagerSync.LockLobby();
                            ShowWagerLobby();
                        };
                        ScrollView.AddButton(lockBtn);
                    }
                    else
                    {
                        int readyCount = 0;
                        foreach (var kvp in WagerLobbyManager.Players)
                            if (kvp.Value.IsReady) readyCount++;
                        AddDescription($"Waiting for players to ready up ({readyCount}/{WagerLobbyManager.Players.Count} ready)...");
                    }
                }
            }
        }

        /// <summary>
        /// A missing controller counts as a loss for display. repChange is printed as received,
        /// with a plus sign added only in the win message.
        /// </summary>
        void ShowWagerResult(ushort winnerId, int repChange, string winnerName)
        {
            currentScreen = AppScreen.WagerMain;
            ScrollView.RemoveAllButtons();

            AddHeader("Wager Result");

            var controller = ClientController.Instance;
            bool localWon = controller != null && controller.LocalID == winnerId;

            if (localWon)
            {
                SimplePhoneButton winBtn = PhoneUIUtility.CreateSimpleButton(
                    string.Format("<color={0}>You won the wager race! +{1} REP</color>", COLOR_POSITIVE, repChange));
                ScrollView.AddButton(winBtn);
            }
            else
            {
                SimplePhoneButton loseBtn = PhoneUIUtility.CreateSimpleButton(
                    string.Format("<color={0}>{1} won the wager race! {2} REP</color>",
                        COLOR_NEGATIVE, winnerName, repChange));
                ScrollView.AddButton(loseBtn);
            }

            SimplePhoneButton repDisplay = PhoneUIUtility.CreateSimpleButton(
                string.Format("<color={0}>Total REP: {1}</color>", COLOR_REP, GamblingManager.Rep));
            ScrollView.AddButton(repDisplay);

            SimplePhoneButton okBtn = PhoneUIUtility.CreateSimpleButton("<color=#44FF44>OK</color>");
            okBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(okBtn);

            SimplePhoneButton matchBtn = PhoneUIUtility.CreateSimpleButton("Host Another Wager");
            matchBtn.OnConfirm += () => ShowWagerMain();
            ScrollView.AddButton(matchBtn);
        }

        /// <summary>
        /// Shows lifetime counters from the save data. The rarest roll appears only when
        /// RarestItemRank is above zero, and its stored rarity name is parsed back into RewardTier
        /// to pick its colour.
        /// </summary>
        void ShowStats()
        {
            currentScreen = AppScreen.Stats;
            ScrollView.RemoveAllButtons();

            SimplePhoneButton backBtn = PhoneUIUtility.CreateSimpleButton("Back");
            backBtn.OnConfirm += () => ShowMainMenu();
            ScrollView.AddButton(backBtn);

            AddHeader("Stats");

            var save = GamblingSaveData.Instance;

            AddDivider("Cases");

            SimplePhoneButton casesBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Total cases opened: {0}", save.TotalCasesOpened));
            ScrollView.AddButton(casesBtn);

            if (save.RarestItemRank > 0)
            {
                string rarityColor = GetRarityColor(
                    (RewardTier)System.Enum.Parse(typeof(RewardTier), save.RarestItemRarity));
                SimplePhoneButton rarestBtn = PhoneUIUtility.CreateSimpleButton(
                    string.Format("Rarest roll: <color={0}>[{1}] {2}</color>",
                        rarityColor, save.RarestItemRarity, save.RarestItemName));
                ScrollView.AddButton(rarestBtn);
            }

            AddDivider("REP");

            SimplePhoneButton repEarnedBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Total REP earned: <color={0}>{1}</color>",
                    COLOR_POSITIVE, save.TotalRepEarned));
            ScrollView.AddButton(repEarnedBtn);

            SimplePhoneButton repSpentBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Total REP spent: <color={0}>{1}</color>",
                    COLOR_NEGATIVE, save.TotalRepSpent));
            ScrollView.AddButton(repSpentBtn);

            // Computed as long so the difference of the two totals is shown in full.
            long net = save.TotalRepEarned - save.TotalRepSpent;
            string netColor = net >= 0 ? COLOR_POSITIVE : COLOR_NEGATIVE;
            SimplePhoneButton netBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Net REP: <color={0}>{1}</color>", netColor, net));
            ScrollView.AddButton(netBtn);

            AddDivider("Grace Races");

            SimplePhoneButton graceBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Wins: <color={0}>{1}</color>  ", COLOR_POSITIVE, save.GraceWins) +
                string.Format("Losses: <color={0}>{1}</color>", COLOR_NEGATIVE, save.GraceLosses));
            ScrollView.AddButton(graceBtn);

            int graceTotal = save.GraceWins + save.GraceLosses;
            if (graceTotal > 0)
            {
                // Win rate is computed only when at least one race was recorded, avoiding a
                // division by zero. For example, 3 wins and 1 loss shows 75.0%.
                float winRate = (float)save.GraceWins / graceTotal * 100f;
                SimplePhoneButton rateBtn = PhoneUIUtility.CreateSimpleButton(
                    string.Format("Win rate: {0:F1}%", winRate));
                ScrollView.AddButton(rateBtn);
            }

            AddDivider("Combo Score");

            SimplePhoneButton comboBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Biggest combo: {0:N0}", save.BiggestComboScore));
            ScrollView.AddButton(comboBtn);

            AddDivider("Wager Races");

            SimplePhoneButton wagerBtn = PhoneUIUtility.CreateSimpleButton(
                string.Format("Wins: <color={0}>{1}</color>  ", COLOR_POSITIVE, save.WagerWins) +
                string.Format("Losses: <color={0}>{1}</color>", COLOR_NEGATIVE, save.WagerLosses));
            ScrollView.AddButton(wagerBtn);

            if (save.BiggestWagerWon > 0)
            {
                SimplePhoneButton bigWagerWon = PhoneUIUtility.CreateSimpleButton(
                    string.Format("Biggest wager won: <color={0}>{1} REP</color>",
                        COLOR_POSITIVE, save.BiggestWagerWon));
                ScrollView.AddButton(bigWagerWon);
            }

            AddDivider("Blackjack");

            SimplePhoneButton losses = PhoneUIUtility.CreateSimpleButton(
                string.Format("Losses: <color={0}>{1}</color>", COLOR_NEGATIVE, save.BlackjackLosses));
            ScrollView.AddButton(losses);

            // A non-negative net gets the positive colour and an explicit plus sign. A negative
            // value already prints its own minus.
            string netSign = save.BlackjackNetRep >= 0 ? COLOR_POSITIVE : COLOR_NEGATIVE;
            string netPrefix = save.BlackjackNetRep >= 0 ? "+" : "";
            SimplePhoneButton netBlackjack = PhoneUIUtility.CreateSimpleButton(
                "Net REP from blackjack: " + string.Format("<color={0}>{1}{2}</color>", netSign, netPrefix, save.BlackjackNetRep));
            ScrollView.AddButton(netBlackjack);
        }
    }
}
