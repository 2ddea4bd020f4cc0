// A stand-in for the game's server: the match, by the rules of 31. Hand values come from the
// game's own HandEvaluator and bots decide with the game's own BotBrain (linked from src/).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Showdown31.GameServer
{
    internal sealed class GamePlayer
    {
        internal string MemberId;
        internal string UserId;
        internal string Name;
        internal string CardBackKey;
        internal int Seat;
        internal int Lives;
        internal int TeamId;
        internal int Score;
        internal bool IsBot;
        internal bool Left;
        internal bool Eliminated;
        internal bool TeamTradeUsed;
        internal readonly List<Card> Hand = new List<Card>();
        internal int TurnsThisRound;
        internal int RoundWins;
        internal int Thirties;
        internal int PerfectThirtyOnes;
        internal int LivesInflicted;
        internal int LivesLost;
        internal int Eliminations;
        internal int EliminatedOrder;
        internal int Knocks;
        internal int SuccessfulKnocks;
        internal int BadKnocks;
        internal int EarlyKnocks;
        internal int AfkTurns;
        internal int HighestScore;
        internal int TimesOnHonor;

        internal bool Active => !Left && !Eliminated;
    }

    internal sealed class Match
    {
        internal string MatchId;
        internal string Phase = "playing";
        internal string Stage = "draw";
        internal string Message = string.Empty;
        internal int RoundNumber;
        internal int DealerSeat = -1;
        internal int CurrentSeat = -1;
        internal int KnockerSeat = -1;
        internal int ActionSeq;
        internal int WinnerSeat = -1;
        internal int WinnerTeamId;
        internal int OutCount;
        internal long TurnStartedMs;
        internal long TurnDeadlineMs;
        internal long LastActionMs;
        internal bool Teams;
        internal BotDifficulty Difficulty;
        internal Card? TakenCard;
        internal readonly List<Card> Stock = new List<Card>();
        internal readonly List<Card> Discard = new List<Card>();
        internal readonly HashSet<int> FinalTurnSeats = new HashSet<int>();
        internal readonly List<GamePlayer> Players = new List<GamePlayer>();
        internal readonly List<object> RecentActions = new List<object>();
        internal object Result;
        internal RankedMatchResult[] RankedResults;

        internal bool InPlay => Phase == "playing" || Phase == "final_turns";
        internal GamePlayer Current => Players.FirstOrDefault(player => player.Seat == CurrentSeat);
        internal List<GamePlayer> Active => Players.Where(player => player.Active).OrderBy(player => player.Seat).ToList();
    }

    internal sealed partial class GameServerState
    {
        internal static string Token(Card card)
        {
            string rank = card.Rank == CardRank.Ace ? "A" : card.Rank == CardRank.Jack ? "J" : card.Rank == CardRank.Queen ? "Q"
                : card.Rank == CardRank.King ? "K" : ((int)card.Rank).ToString();
            return rank + "CDHS"[(int)card.Suit];
        }

        private static string[] Tokens(IEnumerable<Card> cards) => cards.Select(Token).ToArray();

        private static bool TryParseCard(string token, out Card card)
        {
            card = default;
            string text = (token ?? string.Empty).Trim().ToUpperInvariant();
            if (text.Length < 2 || "CDHS".IndexOf(text[text.Length - 1]) < 0)
            {
                return false;
            }
            string rank = text.Substring(0, text.Length - 1);
            CardRank value = rank == "A" ? CardRank.Ace : rank == "J" ? CardRank.Jack : rank == "Q" ? CardRank.Queen : rank == "K" ? CardRank.King : 0;
            if (value == 0 && (!int.TryParse(rank, out int number) || number < 2 || number > 10 || rank != number.ToString()))
            {
                return false;
            }
            card = new Card((CardSuit)"CDHS".IndexOf(text[text.Length - 1]), value == 0 ? (CardRank)int.Parse(rank) : value);
            return true;
        }

        private static int Value(List<Card> hand) => HandEvaluator.Evaluate(hand).Value;

        private void StartMatch(Room room)
        {
            var match = new Match
            {
                MatchId = "match_" + NewToken(6),
                Teams = room.Teams,
                Difficulty = room.BotDifficulty == "easy" ? BotDifficulty.Easy : room.BotDifficulty == "hard" ? BotDifficulty.Hard : BotDifficulty.Medium
            };
            foreach (Member member in room.Players.OrderBy(item => item.SeatIndex))
            {
                match.Players.Add(new GamePlayer
                {
                    MemberId = member.MemberId,
                    UserId = member.UserId,
                    Name = member.DisplayName,
                    CardBackKey = member.CardBackKey,
                    Seat = member.SeatIndex,
                    Lives = room.StartingLives,
                    TeamId = room.Teams ? member.TeamId : 0,
                    IsBot = member.IsBot
                });
            }
            room.Game = match;
            room.Status = "playing";
            RecordRecentPlayers(match.Players.Where(player => !player.IsBot).Select(player => player.UserId).ToList());
            AddSystemLine(room, "The match has started.");
            DealRound(room);
        }

        private void DealRound(Room room)
        {
            Match match = room.Game;
            match.RoundNumber++;
            match.Phase = "playing";
            match.Stage = "draw";
            match.Result = null;
            match.KnockerSeat = -1;
            match.FinalTurnSeats.Clear();
            match.TakenCard = null;
            foreach (GamePlayer player in match.Players)
            {
                player.Hand.Clear();
                player.TeamTradeUsed = false;
                player.Score = 0;
                player.TurnsThisRound = 0;
            }
            List<GamePlayer> active = match.Active;
            match.DealerSeat = match.DealerSeat < 0 ? active[0].Seat : NextActiveSeat(match, match.DealerSeat);
            var deck = new List<Card>();
            foreach (CardSuit suit in Enum.GetValues<CardSuit>())
            {
                foreach (CardRank rank in Enum.GetValues<CardRank>())
                {
                    deck.Add(new Card(suit, rank));
                }
            }
            deck = deck.OrderBy(_ => Random.Shared.Next()).ToList();
            int first = NextActiveSeat(match, match.DealerSeat);
            List<GamePlayer> order = active.Where(player => player.Seat >= first).Concat(active.Where(player => player.Seat < first)).ToList();
            for (int round = 0; round < 3; round++)
            {
                foreach (GamePlayer player in order)
                {
                    player.Hand.Add(deck[deck.Count - 1]);
                    deck.RemoveAt(deck.Count - 1);
                }
            }
            match.Discard.Clear();
            match.Discard.Add(deck[deck.Count - 1]);
            deck.RemoveAt(deck.Count - 1);
            match.Stock.Clear();
            match.Stock.AddRange(deck);
            match.CurrentSeat = first;
            StartTurn(match);
            match.Message = "Round " + match.RoundNumber + ": " + match.Players.First(player => player.Seat == match.DealerSeat).Name
                + " dealt. " + match.Current.Name + " to play.";
            if (active.Any(player => Value(player.Hand) == 31))
            {
                EndRound(room, "thirty_one");
            }
            Touch(room);
        }

        private static int NextActiveSeat(Match match, int seat)
        {
            List<int> seats = match.Active.Select(player => player.Seat)
                .Where(item => match.Phase != "final_turns" || match.FinalTurnSeats.Contains(item)).ToList();
            return seats.Count == 0 ? -1 : seats.Where(item => item > seat).DefaultIfEmpty(seats[0]).First();
        }

        private void StartTurn(Match match)
        {
            long now = NowMs();
            match.TurnStartedMs = now;
            match.LastActionMs = now;
            match.TurnDeadlineMs = now + _settings.TurnTimeoutSeconds * 1000L;
        }

        private void AdvanceTurn(Match match)
        {
            match.CurrentSeat = NextActiveSeat(match, match.CurrentSeat);
            match.Stage = "draw";
            match.TakenCard = null;
            StartTurn(match);
        }

        private static void Record(Match match, GamePlayer player, string action, string card, bool automatic)
        {
            match.ActionSeq++;
            match.LastActionMs = NowMs();
            match.RecentActions.Add(new
            {
                sequence = match.ActionSeq,
                round_number = match.RoundNumber,
                seat = player.Seat,
                member_id = player.MemberId,
                name = player.Name,
                is_bot = player.IsBot,
                action,
                card,
                card_back_key = player.CardBackKey,
                automatic
            });
            if (match.RecentActions.Count > 20)
            {
                match.RecentActions.RemoveAt(0);
            }
        }

        /// <summary>A turn step sent by a human: draw_stock, take_discard, discard, knock or team_exchange.</summary>
        private void PlayerAction(Room room, Member me, string action, string cardToken, string teamMode, string targetMemberId, int targetIndex)
        {
            Match match = room.Game;
            if (match == null || !match.InPlay)
            {
                throw new ApiError(409, "round_not_active", "No round is in play right now.");
            }
            GamePlayer player = match.Players.FirstOrDefault(item => item.MemberId == me.MemberId && item.Active);
            if (player == null)
            {
                throw new ApiError(403, "not_playing", "You are not playing in this round.");
            }
            if (player.Seat != match.CurrentSeat)
            {
                throw new ApiError(409, "not_your_turn", "It is not your turn.");
            }
            Card card = default;
            if ((action == "discard" || action == "team_exchange") && !TryParseCard(cardToken, out card))
            {
                throw new ApiError(400, "invalid_card", "'" + cardToken + "' is not a card.");
            }
            switch (action)
            {
                case "draw_stock":
                    Draw(room, player, false, false);
                    break;
                case "take_discard":
                    Draw(room, player, true, false);
                    break;
                case "discard":
                    DiscardCard(room, player, card, false);
                    break;
                case "knock":
                    Knock(room, player);
                    break;
                case "team_exchange":
                    TeamExchange(room, player, card, teamMode, targetMemberId, targetIndex);
                    break;
                default:
                    throw new ApiError(400, "invalid_action", "Unknown action '" + action + "'.");
            }
        }

        private void Draw(Room room, GamePlayer player, bool fromDiscard, bool automatic)
        {
            Match match = room.Game;
            if (match.Stage != "draw")
            {
                throw new ApiError(409, "already_drawn", "You have drawn this turn; discard a card.");
            }
            Card card;
            if (fromDiscard)
            {
                if (match.Discard.Count == 0)
                {
                    throw new ApiError(409, "discard_empty", "The discard pile is empty.");
                }
                card = match.Discard[match.Discard.Count - 1];
                match.Discard.RemoveAt(match.Discard.Count - 1);
                match.TakenCard = card;
            }
            else
            {
                if (match.Stock.Count == 0 && match.Discard.Count > 1)
                {
                    Card top = match.Discard[match.Discard.Count - 1];
                    match.Stock.AddRange(match.Discard.Take(match.Discard.Count - 1).OrderBy(_ => Random.Shared.Next()));
                    match.Discard.Clear();
                    match.Discard.Add(top);
                }
                if (match.Stock.Count == 0)
                {
                    throw new ApiError(409, "stock_empty", "The stock is empty.");
                }
                card = match.Stock[match.Stock.Count - 1];
                match.Stock.RemoveAt(match.Stock.Count - 1);
                match.TakenCard = null;
            }
            player.Hand.Add(card);
            match.Stage = "discard";
            Record(match, player, fromDiscard ? "take_discard" : "draw_stock", fromDiscard ? Token(card) : string.Empty, automatic);
            match.Message = player.Name + (fromDiscard ? " took " + Token(card) + "." : " drew from the stock.");
            Touch(room);
        }

        private void DiscardCard(Room room, GamePlayer player, Card card, bool automatic)
        {
            Match match = room.Game;
            if (match.Stage != "discard")
            {
                throw new ApiError(409, "draw_first", "Draw a card before discarding.");
            }
            int index = player.Hand.IndexOf(card);
            if (index < 0)
            {
                throw new ApiError(400, "card_not_in_hand", Token(card) + " is not in your hand.");
            }
            if (match.TakenCard == card)
            {
                throw new ApiError(409, "cannot_discard_taken_card", "A card taken from the discard pile cannot be thrown straight back.");
            }
            player.Hand.RemoveAt(index);
            match.Discard.Add(card);
            match.TakenCard = null;
            player.TurnsThisRound++;
            Record(match, player, "discard", Token(card), automatic);
            match.Message = player.Name + (automatic ? " ran out of time and discarded " : " discarded ") + Token(card) + ".";
            Touch(room);
            if (match.Active.Any(item => Value(item.Hand) == 31))
            {
                EndRound(room, "thirty_one");
                return;
            }
            if (match.Phase == "final_turns")
            {
                match.FinalTurnSeats.Remove(player.Seat);
                if (match.FinalTurnSeats.Count == 0)
                {
                    EndRound(room, "knock");
                    return;
                }
            }
            AdvanceTurn(match);
        }

        private void Knock(Room room, GamePlayer player)
        {
            Match match = room.Game;
            if (match.Phase != "playing" || match.Stage != "draw")
            {
                throw new ApiError(409, "cannot_knock", "Knock at the start of your turn, and only once per round.");
            }
            match.KnockerSeat = player.Seat;
            player.Knocks++;
            player.EarlyKnocks += player.TurnsThisRound == 0 ? 1 : 0;
            match.Phase = "final_turns";
            foreach (GamePlayer other in match.Active.Where(item => item != player))
            {
                match.FinalTurnSeats.Add(other.Seat);
            }
            Record(match, player, "knock", string.Empty, false);
            match.Message = player.Name + " knocked! Everyone else gets one more turn.";
            AdvanceTurn(match);
            Touch(room);
        }

        private void TeamExchange(Room room, GamePlayer player, Card card, string teamMode, string targetMemberId, int targetIndex)
        {
            Match match = room.Game;
            if (!match.Teams || player.TeamId <= 0)
            {
                throw new ApiError(409, "not_team_game", "Team play needs a team game.");
            }
            if (teamMode != "swap")
            {
                throw new ApiError(400, "invalid_team_mode", "team_mode must be swap.");
            }
            if (match.Stage != "discard" || player.Hand.Count != 4)
            {
                throw new ApiError(409, "team_play_after_draw", "Team play comes after drawing and before discarding.");
            }
            if (player.TeamTradeUsed)
            {
                throw new ApiError(409, "team_trade_used", "You have already used team play this round.");
            }
            GamePlayer target = match.Players.FirstOrDefault(item => item.MemberId == targetMemberId);
            if (target == null || target == player || !target.Active || target.TeamId != player.TeamId)
            {
                throw new ApiError(400, "invalid_teammate", "Pick a teammate who is still in the round.");
            }
            if (targetIndex < 0 || targetIndex >= target.Hand.Count)
            {
                throw new ApiError(400, "invalid_card_index", "target_card_index must be 0 to " + (target.Hand.Count - 1) + ".");
            }
            int ownIndex = player.Hand.IndexOf(card);
            if (ownIndex < 0)
            {
                throw new ApiError(400, "card_not_in_hand", Token(card) + " is not in your hand.");
            }
            Card received = target.Hand[targetIndex];
            target.Hand[targetIndex] = card;
            player.Hand[ownIndex] = received;
            player.TeamTradeUsed = true;
            Record(match, player, "team_exchange", string.Empty, false);
            match.Message = player.Name + " swapped a card with " + target.Name + ".";
            Touch(room);
        }

        private void EndRound(Room room, string reason)
        {
            Match match = room.Game;
            List<GamePlayer> active = match.Active;
            foreach (GamePlayer player in active)
            {
                player.Score = Value(player.Hand);
            }
            Dictionary<int, int> livesBefore = active.ToDictionary(player => player.Seat, player => player.Lives);
            List<GamePlayer> losers;
            List<GamePlayer> winners;
            object teamTotals = null;
            int[] winnerTeams = null;
            if (match.Teams)
            {
                var totals = active.GroupBy(player => player.TeamId).Select(group => new { team_id = group.Key, total_score = group.Sum(player => player.Score) }).ToList();
                int low = totals.Min(item => item.total_score);
                int high = totals.Max(item => item.total_score);
                winnerTeams = totals.Where(item => item.total_score == high).Select(item => item.team_id).ToArray();
                losers = low == high ? new List<GamePlayer>() : active.Where(player => totals.First(item => item.team_id == player.TeamId).total_score == low).ToList();
                winners = active.Where(player => winnerTeams.Contains(player.TeamId)).ToList();
                teamTotals = totals.ToArray();
            }
            else
            {
                int low = active.Min(player => player.Score);
                int high = active.Max(player => player.Score);
                losers = low == high ? new List<GamePlayer>() : active.Where(player => player.Score == low).ToList();
                winners = active.Where(player => player.Score == high).ToList();
            }

            foreach (GamePlayer loser in losers)
            {
                loser.Lives--;
                loser.LivesLost++;
                loser.TimesOnHonor += loser.Lives == 1 ? 1 : 0;
            }
            List<GamePlayer> knockedOut = losers.Where(player => player.Lives <= 0).OrderBy(player => player.Score).ToList();
            foreach (GamePlayer player in knockedOut)
            {
                player.Eliminated = true;
                player.EliminatedOrder = ++match.OutCount;
            }
            foreach (GamePlayer winner in winners)
            {
                winner.RoundWins++;
                winner.LivesInflicted += losers.Count;
                winner.Eliminations += knockedOut.Count;
            }
            foreach (GamePlayer player in active)
            {
                player.Thirties += player.Score == 30 ? 1 : 0;
                player.PerfectThirtyOnes += player.Score == 31 ? 1 : 0;
                player.HighestScore = Math.Max(player.HighestScore, player.Score);
            }
            GamePlayer knocker = active.FirstOrDefault(player => player.Seat == match.KnockerSeat);
            if (knocker != null)
            {
                knocker.SuccessfulKnocks += losers.Contains(knocker) ? 0 : 1;
                knocker.BadKnocks += losers.Contains(knocker) ? 1 : 0;
            }

            match.Result = new
            {
                reason,
                round_number = match.RoundNumber,
                knocker_seat = match.KnockerSeat,
                winner_seats = winners.Select(player => player.Seat).ToArray(),
                winner_team_ids = winnerTeams,
                team_totals = teamTotals,
                life_loser_seats = losers.Select(player => player.Seat).ToArray(),
                players = active.Select(player => new
                {
                    seat = player.Seat,
                    name = player.Name,
                    is_bot = player.IsBot,
                    team_id = player.TeamId,
                    hand = Tokens(player.Hand),
                    score = player.Score,
                    best_suit = HandEvaluator.Evaluate(player.Hand).Suit.ToString().ToLowerInvariant(),
                    lives_before = livesBefore[player.Seat],
                    lives_after = player.Lives
                }).ToArray()
            };
            match.Phase = "round_over";
            match.Stage = string.Empty;
            match.TurnDeadlineMs = 0;
            match.Message = "Round " + match.RoundNumber + ": " + (match.Teams
                    ? string.Join(", ", winnerTeams.Select(team => "Team " + (char)('A' + team - 1))) + " won with " + winners.Where(player => player.TeamId == winnerTeams[0]).Sum(player => player.Score)
                    : string.Join(", ", winners.Select(player => player.Name)) + " won with " + winners[0].Score)
                + (losers.Count == 0 ? ". No life lost." : ". " + string.Join(", ", losers.Select(player => player.Name)) + " lost a life.");
            Touch(room);
            FinishIfOver(room);
        }

        /// <summary>Ends the match once one player (or one team) is left standing.</summary>
        private bool FinishIfOver(Room room)
        {
            Match match = room.Game;
            List<GamePlayer> active = match.Active;
            bool over = match.Teams ? active.Select(player => player.TeamId).Distinct().Count() <= 1 : active.Count <= 1;
            if (!over)
            {
                return false;
            }
            GamePlayer winner = active.OrderByDescending(player => player.Lives).ThenBy(player => player.Seat).FirstOrDefault();
            match.Phase = "match_over";
            match.Stage = string.Empty;
            match.TurnDeadlineMs = 0;
            match.WinnerSeat = winner?.Seat ?? -1;
            match.WinnerTeamId = match.Teams ? winner?.TeamId ?? 0 : 0;
            match.Message = winner == null ? "The match is over." : (match.Teams ? "Team " + (char)('A' + match.WinnerTeamId - 1) + " wins the match!" : winner.Name + " wins the match!");
            room.Status = "finished";
            List<GamePlayer> standing = active.OrderByDescending(player => player.Lives).ThenBy(player => player.Seat)
                .Concat(match.Players.Where(player => !player.Active).OrderByDescending(player => player.EliminatedOrder)).ToList();
            foreach (GamePlayer player in match.Players.Where(item => !item.IsBot))
            {
                if (!_accounts.TryGetValue(player.UserId, out Account account))
                {
                    continue;
                }
                bool won = match.Teams ? winner != null && player.TeamId == winner.TeamId : player == winner;
                account.matches_played++;
                account.matches_won += won ? 1 : 0;
                account.rounds_played += match.RoundNumber;
                account.perfect_thirty_ones += player.PerfectThirtyOnes;
                account.knocks += player.Knocks;
                account.successful_knocks += player.SuccessfulKnocks;
                account.times_on_honor += player.TimesOnHonor;
                account.highest_score = Math.Max(account.highest_score, player.HighestScore);
            }
            if (room.IsRanked)
            {
                match.RankedResults = ApplyRankedResults(match, standing);
            }
            Touch(room);
            return true;
        }

        private void NextRound(Room room)
        {
            if (room.Game == null || room.Game.Phase != "round_over")
            {
                throw new ApiError(409, "round_not_over", "The next round starts once this round is over.");
            }
            DealRound(room);
        }

        private void NewMatch(Room room)
        {
            if (room.Game == null || room.Game.Phase != "match_over")
            {
                throw new ApiError(409, "match_not_over", "A new game can start once the match is over.");
            }
            if (room.IsRanked)
            {
                throw new ApiError(403, "ranked_room", "Search again for a new ranked match.");
            }
            room.Game = null;
            room.Status = "waiting";
            foreach (Member member in room.Members)
            {
                member.Ready = member.IsBot;
                member.TeamId = room.Teams && room.TeamAssignment == "pick" ? member.TeamId : 0;
            }
            AddSystemLine(room, "A fresh game is ready.");
            Touch(room);
        }

        /// <summary>A player who leaves mid-match gives up their seat; the turn and the match carry on.</summary>
        private void PlayerLeft(Room room, string memberId)
        {
            Match match = room.Game;
            GamePlayer player = match.Players.FirstOrDefault(item => item.MemberId == memberId);
            if (player == null || !player.Active || match.Phase == "match_over")
            {
                return;
            }
            player.Left = true;
            player.EliminatedOrder = ++match.OutCount;
            match.Stock.InsertRange(0, player.Hand);
            player.Hand.Clear();
            match.FinalTurnSeats.Remove(player.Seat);
            if (FinishIfOver(room) || !match.InPlay)
            {
                return;
            }
            if (match.Phase == "final_turns" && match.FinalTurnSeats.Count == 0)
            {
                EndRound(room, "knock");
            }
            else if (match.CurrentSeat == player.Seat)
            {
                AdvanceTurn(match);
            }
        }

        /// <summary>Called on every tick: a bot acts after the bot delay, an idle human's turn is played at its deadline.</summary>
        private void AdvanceMatch(Room room, long now)
        {
            Match match = room.Game;
            GamePlayer player = match != null && match.InPlay ? match.Current : null;
            if (player == null)
            {
                return;
            }
            if (player.IsBot)
            {
                if (now - match.LastActionMs < _settings.BotDelayMs)
                {
                    return;
                }
                if (match.Stage == "draw")
                {
                    if (match.Phase == "playing" && BotBrain.ShouldKnock(player.Hand, match.Active.Count, match.Difficulty))
                    {
                        Knock(room, player);
                        return;
                    }
                    bool take = match.Discard.Count > 0 && BotBrain.ShouldTakeDiscard(player.Hand, match.Discard[match.Discard.Count - 1], match.Difficulty);
                    Draw(room, player, take, false);
                }
                else
                {
                    Card drawn = player.Hand[player.Hand.Count - 1];
                    DiscardCard(room, player, BotBrain.ChooseDiscard(player.Hand, match.TakenCard.HasValue, drawn, match.Difficulty), false);
                }
            }
            else if (now >= match.TurnDeadlineMs)
            {
                player.AfkTurns++;
                if (match.Stage == "draw")
                {
                    Draw(room, player, false, true);
                }
                Card drawn = player.Hand[player.Hand.Count - 1];
                DiscardCard(room, player, match.TakenCard == drawn ? player.Hand.First(card => card != drawn) : drawn, true);
            }
        }

        /// <summary>The match as one member sees it (OnlineGameState): only their own hand, and teammates' when shown.</summary>
        private object GameView(Room room, Member me)
        {
            Match match = room.Game;
            GamePlayer mine = me == null ? null : match.Players.FirstOrDefault(player => player.MemberId == me.MemberId);
            bool showTeammates = room.Teams && room.ShowTeammateCards && match.InPlay && mine != null && mine.TeamId > 0;
            return new
            {
                match_id = match.MatchId,
                phase = match.Phase,
                stage = match.Stage,
                round_number = match.RoundNumber,
                dealer_seat = match.DealerSeat,
                current_seat = match.CurrentSeat,
                knocker_seat = match.KnockerSeat,
                final_turns_remaining = match.FinalTurnSeats.Count,
                turn_started_at = match.InPlay ? match.TurnStartedMs / 1000 : 0,
                turn_deadline_at = match.InPlay ? (match.TurnDeadlineMs + 999) / 1000 : 0,
                turn_timeout_seconds = _settings.TurnTimeoutSeconds,
                server_unix_time = NowSeconds(),
                stock_count = match.Stock.Count,
                face_up_card = match.Discard.Count > 0 ? Token(match.Discard[match.Discard.Count - 1]) : string.Empty,
                message = match.Message,
                action_seq = match.ActionSeq,
                recent_actions = match.RecentActions.ToArray(),
                winner_seat = match.WinnerSeat,
                winner_team_id = match.WinnerTeamId,
                players = match.Players.Select(player => new
                {
                    member_id = player.MemberId,
                    user_id = player.UserId,
                    name = player.Name,
                    seat = player.Seat,
                    is_bot = player.IsBot,
                    lives = player.Lives,
                    left = player.Left,
                    eliminated = player.Eliminated,
                    hand_count = player.Hand.Count,
                    score = player.Score,
                    card_back_key = player.CardBackKey,
                    team_id = player.TeamId,
                    team_trade_used = player.TeamTradeUsed,
                    round_wins = player.RoundWins,
                    thirties = player.Thirties,
                    perfect_thirty_ones = player.PerfectThirtyOnes,
                    lives_inflicted = player.LivesInflicted,
                    lives_lost = player.LivesLost,
                    eliminations = player.Eliminations,
                    eliminated_order = player.EliminatedOrder,
                    successful_knocks = player.SuccessfulKnocks,
                    bad_knocks = player.BadKnocks,
                    afk_turns = player.AfkTurns,
                    highest_score = player.HighestScore
                }).ToArray(),
                own_hand = mine == null ? Array.Empty<string>() : Tokens(mine.Hand),
                teammate_hands = showTeammates
                    ? match.Players.Where(player => player != mine && player.Active && player.TeamId == mine.TeamId)
                        .Select(player => new { member_id = player.MemberId, seat = player.Seat, hand = Tokens(player.Hand) }).ToArray()
                    : null,
                result = match.Result,
                ranked_results = match.RankedResults
            };
        }
    }
}
