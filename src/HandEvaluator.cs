using System.Collections.Generic;

namespace Showdown31
{
    public readonly struct HandValue
    {
        public HandValue(int value, CardSuit suit)
        {
            Value = value;
            Suit = suit;
        }

        public int Value { get; }
        public CardSuit Suit { get; }
    }

    /// <summary>
    /// A hand is worth the best total of the cards of one suit, so 31 (an Ace and two tens of one
    /// suit) is the top value. An empty hand is worth 0.
    /// </summary>
    public static class HandEvaluator
    {
        public static HandValue Evaluate(IReadOnlyList<Card> cards)
        {
            var totals = new int[4];
            if (cards != null)
            {
                for (var i = 0; i < cards.Count; i++)
                {
                    totals[(int)cards[i].Suit] += cards[i].PointValue;
                }
            }

            var best = 0;
            for (var suit = 1; suit < totals.Length; suit++)
            {
                if (totals[suit] > totals[best])
                {
                    best = suit;
                }
            }
            return new HandValue(totals[best], (CardSuit)best);
        }
    }
}
