/*
 * Draws a blackjack table as a screen-space canvas and animates the cards of a BlackjackGame that
 * game logic elsewhere advances. Create builds the canvas and starts the opening deal, then
 * reports through onInitialDealDone. After that, the caller updates the game's hands first and
 * then calls TriggerHit, TriggerStand or TriggerResult, each of which plays a coroutine and
 * invokes its callback when done. The overlay only reads the game's hands and bet and never
 * changes them, so every animation assumes the new cards are already in those lists. Cleanup
 * destroys both the separate canvas object and this component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BRCGambling
{
    public class BlackjackOverlay : MonoBehaviour
    {
        /// <summary>
        /// Read-only source for hands, bet and hand totals; set by Create before Build runs.
        /// </summary>
        private BlackjackGame game;
        /// <summary>
        /// Invoked once, after the fourth opening card lands and the scores are shown.
        /// </summary>
        private Action onInitialDealDone;

        /// <summary>
        /// Root of the whole canvas. It is a separate GameObject, not a child of this component,
        /// which is why Cleanup destroys it explicitly.
        /// </summary>
        private GameObject overlayRoot;
        /// <summary>
        /// Lives on the panel at the top-right corner; only its world position is read, as the
        /// start point of every dealt card.
        /// </summary>
        private Transform deckTransform;
        private Transform  dealerCardParent;
        private Transform  playerCardParent;
        /// <summary>
        /// Card objects in deal order, so index i matches index i of the game's hand;
        /// dealerCards[1] is the face-down hole card until DealerReveal flips it.
        /// </summary>
        private List<GameObject> dealerCards = new List<GameObject>();
        private List<GameObject> playerCards  = new List<GameObject>();

        private TextMeshProUGUI dealerScoreText;
        private TextMeshProUGUI playerScoreText;
        private TextMeshProUGUI resultText;

        private const float CARD_WIDTH    = 75f;
        private const float CARD_HEIGHT   = 105f;
        /// <summary>
        /// Spacing is wider than CARD_WIDTH, leaving a 13-unit gap between neighbouring cards.
        /// </summary>
        private const float CARD_SPACING  = 88f;
        private const float DEAL_DURATION = 0.30f;
        /// <summary>
        /// Duration of each half of a flip, so a full flip takes 0.24 seconds plus frame overshoot.
        /// </summary>
        private const float FLIP_HALF     = 0.12f;

        private static readonly Color COLOR_FELT       = new Color(0.06f, 0.22f, 0.06f, 0.97f);
        private static readonly Color COLOR_CARD_FACE  = new Color(0.97f, 0.97f, 0.95f, 1f);
        private static readonly Color COLOR_CARD_BACK  = new Color(0.12f, 0.18f, 0.55f, 1f);
        private static readonly Color COLOR_RED_SUIT   = new Color(0.85f, 0.10f, 0.10f, 1f);
        private static readonly Color COLOR_BLACK_SUIT = new Color(0.10f, 0.10f, 0.10f, 1f);
        private static readonly Color COLOR_WIN        = new Color(0.2f, 1f, 0.3f, 1f);
        private static readonly Color COLOR_LOSE       = new Color(1f, 0.2f, 0.2f, 1f);
        private static readonly Color COLOR_PUSH       = new Color(0.8f, 0.8f, 0.8f, 1f);
        private static readonly Color COLOR_BLACKJACK  = new Color(1f, 0.84f, 0f, 1f);

        /// <summary>
        /// Attaches the component to a new GameObject and builds the UI at once, which also starts
        /// the opening deal, so game must already hold at least two cards in each hand.
        /// </summary>
        public static BlackjackOverlay Create(MonoBehaviour host, BlackjackGame game, Action onInitialDealDone)
        {
            GameObject go = new GameObject("BlackjackOverlay");
            var ov = go.AddComponent<BlackjackOverlay>();
            ov.game = game;
            ov.onInitialDealDone = onInitialDealDone;
            ov.Build();
            return ov;
        }

        /// <summary>
        /// Animates the player's most recent card, so the game must have appended it before this
        /// call. Scores refresh with the dealer's second card still hidden, and then onAnimDone
        /// runs.
        /// </summary>
        public void TriggerHit(Action onAnimDone)
        {
            var newCard = game.PlayerHand[game.PlayerHand.Count - 1];
            StartCoroutine(DealCard(playerCards, playerCardParent, newCard, false, () =>
            {
                UpdateScores(true);
                onAnimDone?.Invoke();
            }));
        }

        /// <summary>
        /// dealerCardsBefore is the dealer's card count before the dealer drew; cards from that
        /// index to the end of DealerHand are dealt. For example, 2 before and 4 after deals
        /// indices 2 and 3.
        /// </summary>
        public void TriggerStand(int dealerCardsBefore, Action onAnimDone)
        {
            StartCoroutine(DealerReveal(dealerCardsBefore, onAnimDone));
        }

        public void TriggerResult(BlackjackResult result, int repChange, Action onAnimDone)
        {
            StartCoroutine(ShowResult(result, repChange, onAnimDone));
        }

        public void Cleanup()
        {
            // The canvas is destroyed first because it does not go down with this object;
            // destroying this object also stops its coroutines, including the title sweep.
            if (overlayRoot != null) Destroy(overlayRoot);
            Destroy(gameObject);
        }

        private void Build()
        {
            // Sorting order 200 puts this canvas above overlay canvases with a lower order. The
            // scaler matches width and height equally against a 1920x1080 reference.
            overlayRoot = new GameObject("BlackjackCanvas");
            var canvas = overlayRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 200;

            var scaler = overlayRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            overlayRoot.AddComponent<GraphicRaycaster>();

            var panel = new GameObject("Panel");
            panel.transform.SetParent(overlayRoot.transform, false);
            var panelRt = panel.AddComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f); panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f); panelRt.sizeDelta = new Vector2(560f, 440f);
            panelRt.anchoredPosition = Vector2.zero;
            panel.AddComponent<Image>().color = COLOR_FELT;

            // The frame's four strips are added after the panel's Image, so they draw over its
            // edges.
            CreateBorderFrame(panel.transform, 560f, 440f, 3f, new Color(0.3f, 0.5f, 0.3f));

            // A plain card back serves as the deck marker; it is never dealt and never moves.
            var cardBackObj = CreateCardBackObject(CARD_WIDTH, CARD_HEIGHT);
            cardBackObj.transform.SetParent(panel.transform, false);
            var deckRt = cardBackObj.GetComponent<RectTransform>();
            deckRt.anchorMin = new Vector2(1f, 1f); deckRt.anchorMax = new Vector2(1f, 1f);
            deckRt.pivot = new Vector2(0.5f, 0.5f);
            deckRt.anchoredPosition = new Vector2(-50f, -65f);
            deckTransform = deckRt;

            var titleObj = new GameObject("Title");
            titleObj.transform.SetParent(panel.transform, false);
            var titleRt = titleObj.AddComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0.5f, 1f); titleRt.anchorMax = new Vector2(0.5f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f); titleRt.sizeDelta = new Vector2(420f, 36f);
            titleRt.anchoredPosition = new Vector2(0f, -10f);
            var titleTmp = titleObj.AddComponent<TextMeshProUGUI>();
            titleTmp.fontSize = 22f; titleTmp.fontStyle = FontStyles.Bold;
            titleTmp.alignment = TextAlignmentOptions.Center;
            StartCoroutine(SweepLightText(titleTmp, "MONKEY CASINO", new Color(0.15f, 0.6f, 0.15f), new Color(0.75f, 1f, 0.75f), 0.07f));
            // The bet label is filled once here and is not refreshed if the game's bet later
            // changes.
            MakeLabel(panel.transform, string.Format("BET: {0} REP", game.Bet), 16f, Color.yellow, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(220f, 26f), new Vector2(-110f, -50f));

            MakeLabel(panel.transform, "DEALER", 17f, new Color(0.5f, 1f, 0.5f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(100f, 26f), new Vector2(15f, -80f));
            dealerScoreText = MakeLabel(panel.transform, "", 20f, Color.white, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(80f, 26f), new Vector2(125f, -80f));

            var dealerCardsParent = new GameObject("DealerCards");
            dealerCardsParent.transform.SetParent(panel.transform, false);
            var dcpRt = dealerCardsParent.AddComponent<RectTransform>();
            dcpRt.anchorMin = new Vector2(0.5f, 1f); dcpRt.anchorMax = new Vector2(0.5f, 1f);
            dcpRt.pivot = new Vector2(0.5f, 1f); dcpRt.sizeDelta = new Vector2(500f, CARD_HEIGHT);
            // The two card rows are pivoted at their top centre, so y = 0 in their local space is
            // the row's top edge; DealCard and RepositionCards both rely on that.
            dcpRt.anchoredPosition = new Vector2(0f, -110f);
            dealerCardParent = dcpRt;

            MakeHorizontalLine(panel.transform, new Vector2(0f, -228f), 500f, new Color(0.3f, 0.5f, 0.3f, 0.6f));

            MakeLabel(panel.transform, "YOU", 17f, new Color(0.5f, 1f, 0.5f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(60f, 26f), new Vector2(15f, -245f));
            playerScoreText = MakeLabel(panel.transform, "", 20f, Color.white, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(80f, 26f), new Vector2(80f, -245f));

            var playerCardsParent = new GameObject("PlayerCards");
            playerCardsParent.transform.SetParent(panel.transform, false);
            var pcpRt = playerCardsParent.AddComponent<RectTransform>();
            pcpRt.anchorMin = new Vector2(0.5f, 1f); pcpRt.anchorMax = new Vector2(0.5f, 1f);
            pcpRt.pivot = new Vector2(0.5f, 1f); pcpRt.sizeDelta = new Vector2(500f, CARD_HEIGHT);
            pcpRt.anchoredPosition = new Vector2(0f, -275f);
            playerCardParent = pcpRt;

            var resultObj = new GameObject("ResultText");
            resultObj.transform.SetParent(panel.transform, false);
            var resultRt = resultObj.AddComponent<RectTransform>();
            resultRt.anchorMin = new Vector2(0.5f, 1f); resultRt.anchorMax = new Vector2(0.5f, 1f);
            resultRt.pivot = new Vector2(0.5f, 0.5f); resultRt.sizeDelta = new Vector2(460f, 55f);
            // Shares its y with the divider line, so the result message appears between the dealer
            // row and the player row.
            resultRt.anchoredPosition = new Vector2(0f, -228f);
            resultText = resultObj.AddComponent<TextMeshProUGUI>();
            resultText.text = "";
            resultText.fontSize = 28f;
            resultText.fontStyle = FontStyles.Bold;
            resultText.alignment = TextAlignmentOptions.Center;
            // Hidden until ShowResult turns it on and fades it in.
            resultObj.SetActive(false);

            StartCoroutine(DealInitial());
        }

        /// <summary>
        /// Alternates player, dealer, player, dealer as at a real table; the fourth card is dealt
        /// face down. Each yield waits for the previous flight to finish, so cards never overlap
        /// mid-air.
        /// </summary>
        private IEnumerator DealInitial()
        {
            yield return StartCoroutine(DealCard(playerCards, playerCardParent, game.PlayerHand[0], false, null));
            yield return new WaitForSeconds(0.15f);
            yield return StartCoroutine(DealCard(dealerCards, dealerCardParent, game.DealerHand[0], false, null));
            yield return new WaitForSeconds(0.15f);
            yield return StartCoroutine(DealCard(playerCards, playerCardParent, game.PlayerHand[1], false, null));
            yield return new WaitForSeconds(0.15f);
            yield return StartCoroutine(DealCard(dealerCards, dealerCardParent, game.DealerHand[1], true, null));
            // Passing true shows only the dealer's first card in the score, for example "10 + ?".
            UpdateScores(true);
            onInitialDealDone?.Invoke();
        }

        private IEnumerator DealerReveal(int dealerCardsBefore, Action onDone)
        {
            // The guard skips the flip if fewer than two dealer cards exist; otherwise the hole
            // card is flipped before any new card is dealt.
            if (dealerCards.Count > 1)
                yield return StartCoroutine(FlipCard(dealerCards[1], game.DealerHand[1]));
            // The full dealer total is shown right after the flip and again after each drawn card.
            UpdateScores(false);
            for (int i = dealerCardsBefore; i < game.DealerHand.Count; i++)
            {
                yield return new WaitForSeconds(0.2f);
                yield return StartCoroutine(DealCard(dealerCards, dealerCardParent, game.DealerHand[i], false, null));
                UpdateScores(false);
            }
            // The extra pause before onDone lets the last card settle on screen before the caller
            // moves on.
            yield return new WaitForSeconds(DEAL_DURATION);
            onDone?.Invoke();
        }

        /// <summary>
        /// Flies one card from the deck to the end of a row, adds it to cardList, and then
        /// recentres the whole row. The card is built face down as a plain back, or face up from
        /// the (value, rank, suit) tuple.
        /// </summary>
        private IEnumerator DealCard(
            List<GameObject> cardList, Transform parent,
            (int value, string rank, string suit) card,
            bool faceDown, Action onDone)
        {
            // The count is taken before the add, so it is the new card's slot; with two cards
            // already down, index is 2.
            int index = cardList.Count;
            var cardObj = faceDown
                ? CreateCardBackObject(CARD_WIDTH, CARD_HEIGHT)
                : CreateCardFaceObject(card);

            // During the flight the card is a child of the canvas root, not of a row, so it can
            // cross from the deck to either row. Positions are set in world space, so the change
            // of parent does not matter.
            cardObj.transform.SetParent(overlayRoot.transform, false);
            var cardRt = cardObj.GetComponent<RectTransform>();
            Vector3 startPos  = deckTransform.position;
            // The target is computed as if the row already held index + 1 cards: for index 2 that
            // is GetCardX(2, 3) = -88 + 176 = 88, where the card will sit after recentring.
            float targetLocalX = GetCardX(index, index + 1);
            Vector3 targetPos  = parent.TransformPoint(new Vector3(targetLocalX, -CARD_HEIGHT / 2f, 0f));
            cardRt.position = startPos;

            float elapsed = 0f;
            while (elapsed < DEAL_DURATION)
            {
                elapsed += Time.deltaTime;
                float t     = Mathf.Clamp01(elapsed / DEAL_DURATION);
                // Ease-out cubic: fast at first and slowing on arrival. At t = 0.5 the card has
                // covered 1 - 0.5^3 = 0.875 of the way.
                float eased = 1f - Mathf.Pow(1f - t, 3f);
                cardRt.position = Vector3.Lerp(startPos, targetPos, eased);
                yield return null;
            }

            // worldPositionStays keeps the card where it landed while it moves under the row.
            cardObj.transform.SetParent(parent, true);
            cardList.Add(cardObj);
            // Earlier cards shift to make room. Two cards at -44 and 44 become -88 and 0 once a
            // third card arrives at 88.
            RepositionCards(cardList);
            onDone?.Invoke();
        }

        /// <summary>
        /// Squeezes the card's width to zero, swaps its contents for a face while it is invisible,
        /// then widens it again. This reuses the same GameObject, so its slot in dealerCards stays
        /// valid.
        /// </summary>
        private IEnumerator FlipCard(GameObject cardObj, (int value, string rank, string suit) card)
        {
            var rt = cardObj.GetComponent<RectTransform>();
            float elapsed = 0f;
            while (elapsed < FLIP_HALF)
            {
                elapsed += Time.deltaTime;
                // Mathf.Lerp clamps its parameter, so an overshooting last frame still ends at
                // scale 0.
                rt.localScale = new Vector3(Mathf.Lerp(1f, 0f, elapsed / FLIP_HALF), 1f, 1f);
                yield return null;
            }

            // Children are removed from the last to the first so that indices stay valid while
            // destroying. Destroy takes effect at frame end, so the new face children built next
            // sit beside the old ones for the rest of this frame, while the card is zero-width.
            for (int i = cardObj.transform.childCount - 1; i >= 0; i--)
                Destroy(cardObj.transform.GetChild(i).gameObject);
            BuildCardFace(cardObj.transform, card);

            elapsed = 0f;
            while (elapsed < FLIP_HALF)
            {
                elapsed += Time.deltaTime;
                rt.localScale = new Vector3(Mathf.Lerp(0f, 1f, elapsed / FLIP_HALF), 1f, 1f);
                yield return null;
            }
            // Snaps to exactly 1, since the loop can stop just short of it.
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Picks a message and colour for the result, flashes the player's cards, fades the message
        /// in, holds it, and then calls back. The three win cases show game.Bet + repChange: with a
        /// bet of 10 and repChange 15 they read "+25 REP".
        /// </summary>
        private IEnumerator ShowResult(BlackjackResult result, int repChange, Action onDone)
        {
            string msg;
            Color flashColor;
            switch (result)
            {
                case BlackjackResult.PlayerBlackjack:
                    msg = string.Format("BLACKJACK! +{0} REP", game.Bet + repChange); flashColor = COLOR_BLACKJACK; break;
                case BlackjackResult.PlayerWin:
                    msg = string.Format("YOU WIN! +{0} REP", game.Bet + repChange); flashColor = COLOR_WIN; break;
                case BlackjackResult.DealerBust:
                    msg = string.Format("DEALER BUSTS! +{0} REP", game.Bet + repChange); flashColor = COLOR_WIN; break;
                case BlackjackResult.Push:
                    msg = "PUSH - Bet returned"; flashColor = COLOR_PUSH; break;
                case BlackjackResult.PlayerBust:
                    msg = string.Format("BUST! -{0} REP", game.Bet); flashColor = COLOR_LOSE; break;
                // Every other result value, including a dealer win, shows a loss of the bet.
                default:
                    msg = string.Format("DEALER WINS -{0} REP", game.Bet); flashColor = COLOR_LOSE; break;
            }

            yield return StartCoroutine(FlashCards(playerCards, flashColor));

            resultText.text = msg;
            resultText.color = flashColor;
            resultText.gameObject.SetActive(true);
            // The CanvasGroup is added on first use and reused later, so repeated results do not
            // stack components.
            var cg = resultText.GetComponent<CanvasGroup>();
            if (cg == null) cg = resultText.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0f;
            float elapsed = 0f;
            // Fades the message in over 0.4 seconds, and it then stays fully visible for the
            // 1.5-second hold.
            while (elapsed < 0.4f) { elapsed += Time.deltaTime; cg.alpha = Mathf.Clamp01(elapsed / 0.4f); yield return null; }

            yield return new WaitForSeconds(1.5f);
            onDone?.Invoke();
        }

        /// <summary>
        /// Tints each card's "BG" child toward flashColor and back in one sine pulse lasting 0.5
        /// seconds. Cards with no such child are skipped.
        /// </summary>
        private IEnumerator FlashCards(List<GameObject> cards, Color flashColor)
        {
            var images = new List<Image>();
            foreach (var c in cards)
            {
                var img = c.transform.Find("BG")?.GetComponent<Image>();
                if (img != null) images.Add(img);
            }
            float elapsed = 0f;
            while (elapsed < 0.5f)
            {
                elapsed += Time.deltaTime;
                // Sine over half a period rises from 0 to 1 and back to 0; at 0.25 seconds t is 1,
                // and the tint peaks at 40 percent of flashColor.
                float t = Mathf.Sin(elapsed / 0.5f * Mathf.PI);
                foreach (var img in images)
                    img.color = Color.Lerp(COLOR_CARD_FACE, flashColor, t * 0.4f);
                yield return null;
            }
            // Afterwards every background is set to the plain face colour, whatever colour it had
            // before.
            foreach (var img in images)
                img.color = COLOR_CARD_FACE;
        }

        /// <summary>
        /// Lays out every card of a row from its index and the row's current count, so the row
        /// stays centred around the row's midpoint whenever a card is added.
        /// </summary>
        private void RepositionCards(List<GameObject> cardList)
        {
            for (int i = 0; i < cardList.Count; i++)
            {
                var rt = cardList[i].GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Anchored at the row's top centre, as the flight's target is, so y = -52.5 is
                    // the middle of the row and the card stays where it landed.
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                    rt.anchoredPosition = new Vector2(GetCardX(i, cardList.Count), -CARD_HEIGHT / 2f);
                }
            }
        }

        /// <summary>
        /// Centres total cards around 0 with CARD_SPACING between their centres. For total 1 that
        /// gives 0; for total 4 it gives -132, -44, 44 and 132.
        /// </summary>
        private float GetCardX(int index, int total)
        {
            return -(total - 1) * CARD_SPACING * 0.5f + index * CARD_SPACING;
        }

        /// <summary>
        /// Refreshes both totals through BlackjackGame.CalculateHand. When hideDealerSecond is set
        /// and the dealer has two or more cards, only the first dealer card is counted, followed by
        /// " + ?".
        /// </summary>
        private void UpdateScores(bool hideDealerSecond)
        {
            if (hideDealerSecond && game.DealerHand.Count > 1)
            {
                var visible = new List<(int, string, string)>{ game.DealerHand[0] };
                dealerScoreText.text = string.Format("{0} + ?", BlackjackGame.CalculateHand(visible));
                dealerScoreText.color = Color.white;
            }
            else
            {
                int d = BlackjackGame.CalculateHand(game.DealerHand);
                dealerScoreText.text = d.ToString();
                // A dealer total above 21 shows in the loss colour.
                dealerScoreText.color = d > 21 ? COLOR_LOSE : Color.white;
            }
            int p = BlackjackGame.CalculateHand(game.PlayerHand);
            playerScoreText.text = p.ToString();
            // The player's total is red above 21, yellow at exactly 21, and white otherwise.
            playerScoreText.color = p > 21 ? COLOR_LOSE : p == 21 ? Color.yellow : Color.white;
        }

        private GameObject CreateCardFaceObject((int value, string rank, string suit) card)
        {
            // The object is named after rank and suit; the flipped hole card keeps its "CardBack"
            // name even after it shows a face.
            var obj = new GameObject("Card_" + card.rank + card.suit);
            obj.AddComponent<RectTransform>().sizeDelta = new Vector2(CARD_WIDTH, CARD_HEIGHT);
            BuildCardFace(obj.transform, card);
            return obj;
        }

        /// <summary>
        /// Adds the face children to parent in drawing order: background first, then border, then
        /// the texts, since later siblings draw on top.
        /// </summary>
        private void BuildCardFace(Transform parent, (int value, string rank, string suit) card)
        {
            // Only the suit strings "H" and "D" are red; any other suit text is drawn in black.
            bool isRed = card.suit == "H" || card.suit == "D";
            Color suitColor = isRed ? COLOR_RED_SUIT : COLOR_BLACK_SUIT;

            // Named "BG" so that FlashCards can find it; it stretches to fill the card.
            var bg = new GameObject("BG");
            bg.transform.SetParent(parent, false);
            var bgRt = bg.AddComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = bgRt.offsetMax = Vector2.zero;
            bg.AddComponent<Image>().color = COLOR_CARD_FACE;
            CreateBorderFrame(parent, CARD_WIDTH, CARD_HEIGHT, 1.5f, new Color(0.6f, 0.6f, 0.6f));

            MakeCardText(parent, card.rank, 13f, FontStyles.Bold, suitColor, new Vector2(0, 1), new Vector2(0, 1), new Vector2(26, 20), new Vector2(5, -4), TextAlignmentOptions.TopLeft);
            MakeCardText(parent, card.suit, 10f, FontStyles.Normal, suitColor, new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, 16), new Vector2(6, -20), TextAlignmentOptions.TopLeft);
            MakeCardText(parent, card.suit, 26f, FontStyles.Bold, suitColor, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(40, 40), Vector2.zero, TextAlignmentOptions.Center);

            // Bottom-right rank: its pivot moves to the centre so that the 180-degree turn spins
            // it in place, reading upside down like a printed card corner.
            var brObj = MakeCardText(parent, card.rank, 13f, FontStyles.Bold, suitColor, new Vector2(1, 0), new Vector2(1, 0), new Vector2(26, 20), new Vector2(-18, 14), TextAlignmentOptions.TopLeft);
            var brRt = brObj.GetComponent<RectTransform>();
            brRt.pivot = new Vector2(0.5f, 0.5f);
            brObj.transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
        }

        /// <summary>
        /// Builds a blue back with a border and a smaller square set 12 percent in from each side
        /// and turned 45 degrees. It is used for both the deck marker and a face-down deal.
        /// </summary>
        private GameObject CreateCardBackObject(float w, float h)
        {
            var obj = new GameObject("CardBack");
            obj.AddComponent<RectTransform>().sizeDelta = new Vector2(w, h);
            // Also named "BG", so a face-down card has the same child name as a face-up card.
            var bg = new GameObject("BG");
            bg.transform.SetParent(obj.transform, false);
            var bgRt = bg.AddComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = bgRt.offsetMax = Vector2.zero;
            bg.AddComponent<Image>().color = COLOR_CARD_BACK;
            CreateBorderFrame(obj.transform, w, h, 1.5f, new Color(0.3f, 0.4f, 0.8f));
            var pattern = new GameObject("Pattern");
            pattern.transform.SetParent(obj.transform, false);
            var pRt = pattern.AddComponent<RectTransform>();
            pRt.anchorMin = new Vector2(0.12f, 0.12f); pRt.anchorMax = new Vector2(0.88f, 0.88f);
            pRt.offsetMin = pRt.offsetMax = Vector2.zero;
            pattern.transform.localRotation = Quaternion.Euler(0, 0, 45f);
            pattern.AddComponent<Image>().color = new Color(0.18f, 0.25f, 0.65f);
            return obj;
        }

        private TextMeshProUGUI MakeLabel(Transform parent, string text, float fontSize, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Vector2 pos)
        {
            var obj = new GameObject("Label");
            obj.transform.SetParent(parent, false);
            var rt = obj.AddComponent<RectTransform>();
            // The pivot equals anchorMin, so pos is measured from that anchor corner to the
            // label's matching corner.
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = anchorMin;
            rt.sizeDelta = size; rt.anchoredPosition = pos;
            var tmp = obj.AddComponent<TextMeshProUGUI>();
            tmp.text = text; tmp.fontSize = fontSize; tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Left;
            return tmp;
        }

        /// <summary>
        /// Returns the GameObject rather than the text component, so that the caller can change its
        /// pivot and rotation.
        /// </summary>
        private GameObject MakeCardText(Transform parent, string text, float fontSize, FontStyles style, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Vector2 pos, TextAlignmentOptions align)
        {
            var obj = new GameObject("CardText");
            obj.transform.SetParent(parent, false);
            var rt = obj.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = anchorMin;
            rt.sizeDelta = size; rt.anchoredPosition = pos;
            var tmp = obj.AddComponent<TextMeshProUGUI>();
            tmp.text = text; tmp.fontSize = fontSize; tmp.fontStyle = style;
            tmp.color = color; tmp.alignment = align;
            return obj;
        }

        private void CreateBorderFrame(Transform parent, float w, float h, float t, Color color)
        {
            // Each tuple gives anchorMin, anchorMax, offsetMin and offsetMax for one strip t units
            // thick. Top and bottom stretch across the full width, and left and right run the full
            // height, all inside the parent's edges.
            var edges = new (Vector2, Vector2, Vector2, Vector2)[]
            {
                (new Vector2(0,   1), new Vector2(1, 1), new Vector2(0, -t), new Vector2(0,  0)),
                (new Vector2(0,   0), new Vector2(1, 0), new Vector2(0,  0), new Vector2(0,  t)),
                (new Vector2(0,   0), new Vector2(0, 1), new Vector2(0,  0), new Vector2(t,  0)),
                (new Vector2(1,   0), new Vector2(1, 1), new Vector2(-t, 0), new Vector2( 0, 0)),
            };
            foreach (var (aMin, aMax, oMin, oMax) in edges)
            {
                var obj = new GameObject("Border");
                obj.transform.SetParent(parent, false);
                var rt = obj.AddComponent<RectTransform>();
                rt.anchorMin = aMin; rt.anchorMax = aMax;
                rt.offsetMin = oMin; rt.offsetMax = oMax;
                obj.AddComponent<Image>().color = color;
            }
        }

        private void MakeHorizontalLine(Transform parent, Vector2 pos, float width, Color color)
        {
            var obj = new GameObject("Line");
            obj.transform.SetParent(parent, false);
            var rt = obj.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f); rt.anchorMax = new Vector2(0.5f, 1f);
            // A strip one unit tall, centred on pos below the panel's top edge.
            rt.pivot = new Vector2(0.5f, 0.5f); rt.sizeDelta = new Vector2(width, 1f);
            rt.anchoredPosition = pos;
            obj.AddComponent<Image>().color = color;
        }

        /// <summary>
        /// Loops a bright highlight left to right across the text, rebuilding it with per-letter
        /// rich-text colour tags at each step. It runs until the text's object is destroyed or made
        /// inactive.
        /// </summary>
        private IEnumerator SweepLightText(TextMeshProUGUI tmp, string text, Color baseColor, Color lightColor, float speed = 0.08f)
        {
            int len = text.Length;
            int frame = 0;
            // The six extra steps let the highlight start three places before the first letter and
            // end three after the last. "MONKEY CASINO" has 13 characters, so one sweep is 19
            // steps, about 1.33 seconds at 0.07 seconds per step.
            int totalFrames = len + 6;
            while (tmp != null && tmp.gameObject != null && tmp.gameObject.activeInHierarchy)
            {
                var sb = new StringBuilder();
                int lightPos = (frame % totalFrames) - 3;
                for (int i = 0; i < len; i++)
                {
                    // Spaces get no colour tag; they are skipped, but the highlight's position
                    // still counts them.
                    if (text[i] == ' ') { sb.Append(' '); continue; }
                    int dist = Mathf.Abs(i - lightPos);
                    Color c;
                    // The letter under the highlight is fully lightColor. Its neighbours blend 55
                    // percent toward baseColor, letters two away blend 85 percent, and all farther
                    // letters are plain baseColor.
                    if (dist == 0) c = lightColor;
                    else if (dist == 1) c = Color.Lerp(lightColor, baseColor, 0.55f);
                    else if (dist == 2) c = Color.Lerp(lightColor, baseColor, 0.85f);
                    else c = baseColor;
                    sb.Append(string.Format("<color=#{0}>{1}</color>", ColorUtility.ToHtmlStringRGB(c), text[i]));
                }
                tmp.text = sb.ToString();
                frame++;
                yield return new WaitForSeconds(speed);
            }
        }
    }
}
