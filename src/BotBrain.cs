/*
 * Decides a computer player's moves in a three-card game scored by HandEvaluator: whether to
 * knock, whether to take the face-up discard, and which of four cards to throw away. Each decision
 * scores candidate three-card hands and compares them under rules chosen by BotDifficulty. Any
 * level other than Easy or Hard gets the middle rules.
 */
using System.Collections.Generic;

namespace Showdown31
{
    public static class BotBrain
    {
        /// <summary>
        /// Knocks once the hand's value reaches a threshold, which is lower with two or fewer
        /// active players: Easy 22 or 24, Hard 27 or 28, any other level 25 or 27. Example: Hard
        /// with three players and a hand worth 27 does not knock, since 27 is below 28.
        /// </summary>
        public static bool ShouldKnock(IReadOnlyList<Card> hand, int activePlayerCount, BotDifficulty difficulty)
        {
            var score = HandEvaluator.Evaluate(hand).Value;
            var threshold = difficulty == BotDifficulty.Easy ? (activePlayerCount <= 2 ? 22 : 24)
                : difficulty == BotDifficulty.Hard ? (activePlayerCount <= 2 ? 27 : 28)
                : (activePlayerCount <= 2 ? 25 : 27);
            return score >= threshold;
        }

        /// <summary>
        /// Easy takes the card even when it only matches the current value. Hard takes it only for
        /// 31 or a gain of at least 2. Other levels need a strict gain.
        /// </summary>
        public static bool ShouldTakeDiscard(IReadOnlyList<Card> hand, Card faceUp, BotDifficulty difficulty)
        {
            var current = HandEvaluator.Evaluate(hand).Value;
            var afterPickup = BestScoreAfterAdding(hand, faceUp);
            return difficulty == BotDifficulty.Easy ? afterPickup >= current
                : difficulty == BotDifficulty.Hard ? (afterPickup == 31 || afterPickup >= current + 2)
                : afterPickup > current;
        }

        /// <summary>
        /// Tries each card as the discard and keeps the one that leaves the highest three-card
        /// value. The card just taken from the discard pile is never offered. Only a strictly
        /// higher score replaces the best, so ties keep the earlier card. If every card is skipped,
        /// fourCards[0] is returned.
        /// </summary>
        public static Card ChooseDiscard(IReadOnlyList<Card> fourCards, bool drewDiscard, Card drawnCard, BotDifficulty difficulty)
        {
            var best = fourCards[0];
            var bestScore = int.MinValue;
            for (var removeIndex = 0; removeIndex < fourCards.Count; removeIndex++)
            {
                var card = fourCards[removeIndex];
                if (drewDiscard && card == drawnCard)
                {
                    continue;
                }

                var three = new List<Card>(3);
                for (var i = 0; i < fourCards.Count; i++)
                {
                    if (i != removeIndex)
                    {
                        three.Add(fourCards[i]);
                    }
                }

                var score = HandEvaluator.Evaluate(three).Value;
                if (difficulty == BotDifficulty.Easy)
                {
                    // Easy loses a point for throwing an odd index, so a tie goes to the even
                    // position: equal scores of 20 at index 0 and at index 1 become 20 and 19.
                    score -= removeIndex % 2;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = card;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the best three-card score reachable from the hand plus the added card, which is
        /// kept: a card taken from the discard pile may not be thrown straight back.
        /// </summary>
        private static int BestScoreAfterAdding(IReadOnlyList<Card> hand, Card added)
        {
            var four = new List<Card>(4);
            for (var i = 0; i < hand.Count; i++)
            {
                four.Add(hand[i]);
            }
            four.Add(added);

            var best = 0;
            // Stopping at hand.Count keeps the added card, stored last at that index, in every
            // candidate. An empty hand gives 0.
            for (var removeIndex = 0; removeIndex < hand.Count; removeIndex++)
            {
                var three = new List<Card>(3);
                for (var i = 0; i < four.Count; i++)
                {
                    if (i != removeIndex)
                    {
                        three.Add(four[i]);
                    }
                }

                var score = HandEvaluator.Evaluate(three).Value;
                if (score > best)
                {
                    best = score;
                }
            }
            return best;
        }
    }
}
