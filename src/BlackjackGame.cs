using System.Collections.Generic;
using UnityEngine;

namespace BRCGambling
{
    /// <summary>
    /// One hand of blackjack from a fresh shuffled 52-card deck. Cards are (value, rank, suit):
    /// faces count 10 and an ace 11 (or 1, see CalculateHand). Result stays None while the hand is
    /// open.
    /// </summary>
    public class BlackjackGame
    {
        private static readonly string[] Suits = { "H", "D", "C", "S" };
        private static readonly string[] Ranks = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A" };

        private readonly List<(int value, string rank, string suit)> deck = new List<(int value, string rank, string suit)>();

        public int Bet;
        public List<(int value, string rank, string suit)> PlayerHand = new List<(int value, string rank, string suit)>();
        public List<(int value, string rank, string suit)> DealerHand = new List<(int value, string rank, string suit)>();
        public BlackjackResult Result = BlackjackResult.None;

        /// <summary>
        /// Deals player, dealer, player, dealer. A natural 21 ends the hand here.
        /// </summary>
        public void StartGame(int bet)
        {
            Bet = bet;
            Result = BlackjackResult.None;
            PlayerHand.Clear();
            DealerHand.Clear();
            Shuffle();

            PlayerHand.Add(Draw());
            DealerHand.Add(Draw());
            PlayerHand.Add(Draw());
            DealerHand.Add(Draw());

            bool playerNatural = CalculateHand(PlayerHand) == 21;
            bool dealerNatural = CalculateHand(DealerHand) == 21;
            if (playerNatural && dealerNatural) Result = BlackjackResult.Push;
            else if (playerNatural) Result = BlackjackResult.PlayerBlackjack;
            else if (dealerNatural) Result = BlackjackResult.DealerWin;
        }

        public void Hit()
        {
            if (Result != BlackjackResult.None) return;
            PlayerHand.Add(Draw());
            if (CalculateHand(PlayerHand) > 21) Result = BlackjackResult.PlayerBust;
        }

        /// <summary>
        /// The dealer draws below 17 and stands on every 17, soft ones included.
        /// </summary>
        public void Stand()
        {
            if (Result != BlackjackResult.None) return;
            while (CalculateHand(DealerHand) < 17) DealerHand.Add(Draw());

            int dealer = CalculateHand(DealerHand);
            int player = CalculateHand(PlayerHand);
            if (dealer > 21) Result = BlackjackResult.DealerBust;
            else if (player > dealer) Result = BlackjackResult.PlayerWin;
            else if (dealer > player) Result = BlackjackResult.DealerWin;
            else Result = BlackjackResult.Push;
        }

        /// <summary>
        /// Aces count 11, and then 1 each while the total is over 21.
        /// </summary>
        public static int CalculateHand(List<(int, string, string)> hand)
        {
            int total = 0;
            int aces = 0;
            foreach (var card in hand)
            {
                total += card.Item1;
                if (card.Item1 == 11) aces++;
            }
            while (total > 21 && aces > 0)
            {
                total -= 10;
                aces--;
            }
            return total;
        }

        /// <summary>
        /// Fisher-Yates with UnityEngine.Random, so Random.InitState makes a deal repeatable.
        /// </summary>
        private void Shuffle()
        {
            deck.Clear();
            foreach (string suit in Suits)
            {
                for (int i = 0; i < Ranks.Length; i++)
                {
                    string rank = Ranks[i];
                    int value = rank == "A" ? 11 : i < 9 ? i + 2 : 10;
                    deck.Add((value, rank, suit));
                }
            }

            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (deck[i], deck[j]) = (deck[j], deck[i]);
            }
        }

        private (int value, string rank, string suit) Draw()
        {
            var card = deck[deck.Count - 1];
            deck.RemoveAt(deck.Count - 1);
            return card;
        }
    }
}
