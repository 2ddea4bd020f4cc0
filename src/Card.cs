using System;

namespace Showdown31
{
    public enum CardSuit
    {
        Clubs,
        Diamonds,
        Hearts,
        Spades
    }

    /// <summary>
    /// The pip ranks 2 to 10 equal their numbers, so a parsed number casts straight to a rank.
    /// </summary>
    public enum CardRank
    {
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Seven = 7,
        Eight = 8,
        Nine = 9,
        Ten = 10,
        Jack = 11,
        Queen = 12,
        King = 13,
        Ace = 14
    }

    public enum BotDifficulty
    {
        Easy,
        Medium,
        Hard
    }

    public readonly struct Card : IEquatable<Card>
    {
        public Card(CardSuit suit, CardRank rank)
        {
            Suit = suit;
            Rank = rank;
        }

        public CardSuit Suit { get; }
        public CardRank Rank { get; }

        /// <summary>
        /// The game of 31 counts an Ace as 11, a face card as 10 and the others by their number.
        /// </summary>
        public int PointValue
        {
            get
            {
                if (Rank == CardRank.Ace)
                {
                    return 11;
                }
                return Rank >= CardRank.Jack ? 10 : (int)Rank;
            }
        }

        public bool Equals(Card other)
        {
            return Suit == other.Suit && Rank == other.Rank;
        }

        public override bool Equals(object obj)
        {
            return obj is Card other && Equals(other);
        }

        public override int GetHashCode()
        {
            return ((int)Suit * 16) + (int)Rank;
        }

        public static bool operator ==(Card left, Card right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Card left, Card right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return Rank + " of " + Suit;
        }
    }
}
