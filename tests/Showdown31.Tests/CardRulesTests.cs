/*
 * Checks the card rules with no game running: hand values from HandEvaluator, and the BotBrain
 * choices to knock, to take the discard and to pick a card to throw, across difficulties and table
 * sizes. Hands are written as short tokens that C and Hand turn into Card values.
 */
using System.Collections.Generic;
using Showdown31;
using Xunit;

namespace Showdown31.Tests
{
    public class CardRulesTests
    {
        private static Card C(string token)
        {
            // The rank is every character but the last: A, K, Q and J map by name, and any other
            // text is parsed as an int and cast to CardRank, so "10H" gives (CardRank)10.
            var rank = token.Substring(0, token.Length - 1) switch
            {
                "A" => CardRank.Ace,
                "K" => CardRank.King,
                "Q" => CardRank.Queen,
                "J" => CardRank.Jack,
                var number => (CardRank)int.Parse(number)
            };
            // The suit is the last character's index in "CDHS", so H gives (CardSuit)2, and a
            // letter outside those four gives -1.
            var suit = "CDHS".IndexOf(token[token.Length - 1]);
            return new Card((CardSuit)suit, rank);
        }

        private static List<Card> Hand(params string[] tokens)
        {
            // Token order is kept, which matters where ChooseDiscard breaks a tie by position.
            var cards = new List<Card>();
            foreach (string token in tokens)
            {
                cards.Add(C(token));
            }
            return cards;
        }

        [Fact]
        public void HandValueIsTheBestSingleSuitTotal()
        {
            // The ace, king and ten of hearts give 11 + 10 + 10 = 31.
            Assert.Equal(31, HandEvaluator.Evaluate(Hand("AH", "KH", "10H")).Value);
            // Ace 11 alone beats the 7 + 2 of clubs; queens and jacks count 10.
            Assert.Equal(11, HandEvaluator.Evaluate(Hand("AS", "7C", "2C")).Value);
            // Diamonds give 10 + 10 = 20, which beats the lone 9 of spades.
            Assert.Equal(20, HandEvaluator.Evaluate(Hand("QD", "JD", "9S")).Value);
            // An empty hand is worth 0.
            Assert.Equal(0, HandEvaluator.Evaluate(new List<Card>()).Value);
        }

        [Fact]
        public void BotKnockThresholdsDependOnDifficultyAndTableSize()
        {
            // The king, ten and five of hearts give 25; Medium knocks on it with two players but
            // not with three.
            var twentyFive = Hand("KH", "10H", "5H");
            Assert.True(BotBrain.ShouldKnock(twentyFive, 2, BotDifficulty.Medium));
            Assert.False(BotBrain.ShouldKnock(twentyFive, 3, BotDifficulty.Medium));
            // The same hearts with a 2 give 22, which Easy knocks on at two players but not at
            // three.
            Assert.True(BotBrain.ShouldKnock(Hand("KH", "10H", "2H"), 2, BotDifficulty.Easy));
            Assert.False(BotBrain.ShouldKnock(Hand("KH", "10H", "2H"), 3, BotDifficulty.Easy));
            // Hard holds 25 even at two players, yet knocks on 28 at three.
            Assert.False(BotBrain.ShouldKnock(twentyFive, 2, BotDifficulty.Hard));
            Assert.True(BotBrain.ShouldKnock(Hand("KH", "10H", "8H"), 3, BotDifficulty.Hard));
        }

        [Fact]
        public void BotTakesTheDiscardByTheGainItsDifficultyNeeds()
        {
            var hand = Hand("KH", "10H", "6H");
            // 26 now; the 7 of hearts makes 27, a gain of one.
            Assert.True(BotBrain.ShouldTakeDiscard(hand, C("7H"), BotDifficulty.Medium));
            Assert.False(BotBrain.ShouldTakeDiscard(hand, C("7H"), BotDifficulty.Hard));
            // The ace in place of the 6 makes 10 + 10 + 11 = 31, a gain of five, which is enough
            // for Hard.
            Assert.True(BotBrain.ShouldTakeDiscard(hand, C("AH"), BotDifficulty.Hard));
            // A card that changes nothing: only Easy takes it.
            var kingQueen = Hand("KH", "QH", "2C");
            // The 2 of diamonds leaves the best total at 20.
            Assert.True(BotBrain.ShouldTakeDiscard(kingQueen, C("2D"), BotDifficulty.Easy));
            Assert.False(BotBrain.ShouldTakeDiscard(kingQueen, C("2D"), BotDifficulty.Medium));
        }

        [Fact]
        public void BotDiscardsItsWeakestCardButNeverTheOneJustTaken()
        {
            var four = Hand("KH", "10H", "AH", "2C");
            // The 2 of clubs is the only card off the hearts, and Hard throws it when nothing was
            // taken.
            Assert.Equal(C("2C"), BotBrain.ChooseDiscard(four, false, default, BotDifficulty.Hard));
            // Having taken the ace does not save the 2 of clubs.
            Assert.Equal(C("2C"), BotBrain.ChooseDiscard(four, true, C("AH"), BotDifficulty.Medium));
            // The two of clubs was just taken from the pile: of the tied best the first goes.
            Assert.Equal(C("KH"), BotBrain.ChooseDiscard(four, true, C("2C"), BotDifficulty.Medium));
            // Easy loses a point for odd positions: it keeps the 2 where Medium throws it.
            var skewed = Hand("3H", "2H", "9H", "8H");
            // All four cards are hearts, and Medium throws the lowest one, the 2.
            Assert.Equal(C("2H"), BotBrain.ChooseDiscard(skewed, false, default, BotDifficulty.Medium));
            Assert.Equal(C("3H"), BotBrain.ChooseDiscard(skewed, false, default, BotDifficulty.Easy));
        }
    }
}
