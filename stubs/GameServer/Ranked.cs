// A stand-in for the game's server: ranked play (profile, search queue, matched tables with start
// votes, and the IRP results worked out from each player's placement at match end).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Showdown31.GameServer
{
    internal sealed class RankedRecord
    {
        internal int Irp;
        internal int Stage;
        internal int PlacementMatches;
        internal bool PromotionReady;
        internal int Matches;
        internal int Wins;
        internal int TopThree;
        internal int RoundWins;
        internal int Thirties;
        internal int PerfectThirtyOnes;
        internal int LivesInflicted;
        internal int LivesLost;
        internal int Eliminations;
        internal int EarlyKnocks;
        internal int AfkTurns;
        internal int WinStreak;
        internal int BestWinStreak;
    }

    internal sealed class RankedTicket
    {
        internal string AccountId;
        internal string DeviceHash;
        internal string InstanceId;
        internal string CardBackKey;
        internal long SinceMs;
    }

    /// <summary>One entry per seat of a finished ranked match, as the client reads it.</summary>
    internal sealed class RankedMatchResult
    {
        public string user_id;
        public int seat;
        public string name;
        public int placement;
        public int player_count;
        public int rating_before;
        public int rating_delta;
        public int rating_after;
        public int irp_before;
        public int irp_after;
        public int rank_stage_before;
        public int rank_stage_after;
        public string rank_key_before;
        public string rank_key_after;
        public string rank_label_before;
        public string rank_label_after;
        public bool promotion_ready_before;
        public bool promotion_ready_after;
        public bool promoted;
        public bool placement_match;
        public bool placed;
        public int placement_matches_after;
        public int placement_matches_required;
        public int round_wins;
        public int thirties;
        public int perfect_thirty_ones;
        public int lives_inflicted;
        public int lives_lost;
        public int eliminations;
        public int successful_knocks;
        public int bad_knocks;
        public int afk_turns;
        public int win_streak;
        public int placement_points;
        public int win_points;
        public int round_points;
        public int life_points;
        public int hand_points;
        public int knock_points;
        public int afk_points;
        public int streak_points;
    }

    internal sealed partial class GameServerState
    {
        private static readonly string[] Ladder = { "Bronze", "Silver", "Gold", "Platinum", "Diamond", "Champion" };
        private const int PlacementRequired = 3;
        private const int RankedTableSize = 4;
        private const int ChampionLadderSize = 2500;

        private readonly List<RankedTicket> _rankedQueue = new List<RankedTicket>();
        private readonly Dictionary<string, string> _rankedRoomOf = new Dictionary<string, string>();

        private void AddRankedRoutes()
        {
            _routes["GET /ranked/profile"] = request => RankedProfileView(request.Account);
            _routes["POST /ranked/search"] = RankedSearch;
            _routes["POST /ranked/status"] = RankedStatus;
            _routes["POST /ranked/cancel"] = request => new { cancelled = _rankedQueue.RemoveAll(ticket => ticket.AccountId == request.Account.id) > 0 };
            _routes["POST /ranked/vote"] = RankedVote;
        }

        private static string RankKey(RankedRecord record) => record.PlacementMatches < PlacementRequired ? "Unranked" : Ladder[record.Stage];

        private object RankedProfileView(Account account)
        {
            RankedRecord record = account.Ranked;
            string key = RankKey(record);
            bool placed = key != "Unranked";
            bool champion = key == "Champion";
            bool climbing = placed && !champion;
            return new
            {
                username = account.username,
                irp = record.Irp,
                rank_points = account.rank_points,
                rank_name = key,
                division = 0,
                rank_key = key,
                rank_label = key,
                placement_matches = record.PlacementMatches,
                placement_matches_required = PlacementRequired,
                placements_remaining = Math.Max(0, PlacementRequired - record.PlacementMatches),
                promotion_ready = record.PromotionReady,
                champion_position = champion ? 1 + _accounts.Values.Count(other => other != account && RankKey(other.Ranked) == "Champion" && other.Ranked.Irp > record.Irp) : 0,
                champion_size = ChampionLadderSize,
                rank_floor_irp = 0,
                next_rank_irp = climbing ? 100 : 0,
                irp_to_next_rank = climbing ? Math.Max(0, 100 - record.Irp) : 0,
                next_rank_label = climbing ? Ladder[record.Stage + 1] : string.Empty,
                ranked_matches = record.Matches,
                ranked_wins = record.Wins,
                ranked_top_three = record.TopThree,
                ranked_round_wins = record.RoundWins,
                ranked_thirties = record.Thirties,
                ranked_perfect_31s = record.PerfectThirtyOnes,
                ranked_lives_inflicted = record.LivesInflicted,
                ranked_lives_lost = record.LivesLost,
                ranked_eliminations = record.Eliminations,
                ranked_early_knocks = record.EarlyKnocks,
                ranked_afk_turns = record.AfkTurns,
                win_streak = record.WinStreak,
                best_win_streak = record.BestWinStreak
            };
        }

        /// <summary>The caller's ranked table that has not finished yet, if any.</summary>
        private Room ActiveRankedRoom(Account account)
        {
            return _rankedRoomOf.TryGetValue(account.id, out string code) && _rooms.TryGetValue(code, out Room room)
                && room.Status != "finished" && room.Members.Any(member => member.UserId == account.id)
                ? room
                : null;
        }

        private object SearchView(Account account, Room room, RankedTicket ticket)
        {
            int wait = ticket == null ? 0 : (int)((NowMs() - ticket.SinceMs) / 1000);
            return new
            {
                matched = room != null,
                searching = room == null && ticket != null,
                mode = "standard",
                wait_seconds = wait,
                skill_window = 100 + 25 * wait,
                queue_players = _rankedQueue.Count,
                profile = RankedProfileView(account),
                room = room == null ? null : RoomView(room, account)
            };
        }

        private object RankedSearch(ApiRequest request)
        {
            Account account = request.Account;
            if (account.is_guest)
            {
                throw new ApiError(403, "guest_not_ranked", "Ranked play needs a registered account.");
            }
            if (request.Str("mode").Length > 0 && request.Str("mode") != "standard")
            {
                throw new ApiError(400, "invalid_mode", "The only ranked mode is standard.");
            }
            Room room = ActiveRankedRoom(account);
            if (room != null)
            {
                return SearchView(account, room, null);
            }
            QueueParty(account, request.Str("party_id"));
            RankedTicket ticket = _rankedQueue.FirstOrDefault(item => item.AccountId == account.id);
            if (ticket == null)
            {
                ticket = new RankedTicket { AccountId = account.id, SinceMs = NowMs() };
                _rankedQueue.Add(ticket);
            }
            ticket.DeviceHash = request.Str("device_hash");
            ticket.InstanceId = request.Str("instance_id");
            ticket.CardBackKey = request.Str("card_back_key");
            return SearchView(account, null, ticket);
        }

        /// <summary>A party searches together: the caller's search queues the party's registered members.</summary>
        private void QueueParty(Account account, string partyId)
        {
            if (partyId.Length == 0)
            {
                return;
            }
            if (partyId != account.PartyId || !_parties.TryGetValue(partyId, out Party party))
            {
                throw new ApiError(409, "not_in_party", "You are not in that party.");
            }
            foreach (Account member in party.MemberIds.Select(id => _accounts[id]).Where(member => !member.is_guest && ActiveRankedRoom(member) == null))
            {
                if (!_rankedQueue.Any(item => item.AccountId == member.id))
                {
                    _rankedQueue.Add(new RankedTicket { AccountId = member.id, SinceMs = NowMs() });
                }
            }
        }

        /// <summary>
        /// A searching player is matched on their next status call, with whoever else is queued
        /// (oldest first), and bots fill the table to four.
        /// </summary>
        private object RankedStatus(ApiRequest request)
        {
            Account account = request.Account;
            Room room = ActiveRankedRoom(account);
            if (room != null)
            {
                return SearchView(account, room, null);
            }
            RankedTicket ticket = _rankedQueue.FirstOrDefault(item => item.AccountId == account.id);
            if (ticket == null)
            {
                return SearchView(account, null, null);
            }
            List<RankedTicket> tickets = new[] { ticket }.Concat(_rankedQueue.Where(item => item != ticket).OrderBy(item => item.SinceMs)).Take(RankedTableSize).ToList();
            room = new Room
            {
                Code = NewRoomCode(),
                Name = "Ranked Match",
                Visibility = "private",
                BotDifficulty = "normal",
                GameMode = "ranked_standard",
                TeamAssignment = "random",
                MaxPlayers = RankedTableSize,
                StartingLives = 5,
                TeamSize = 2,
                IsRanked = true,
                RankedMatchId = "rm_" + NewToken(6),
                RankedVoteRequired = tickets.Count
            };
            foreach (RankedTicket item in tickets)
            {
                Account player = _accounts[item.AccountId];
                Member member = NewHumanMember(player, item.CardBackKey);
                member.SeatIndex = room.Members.Count;
                member.IsHost = room.Members.Count == 0;
                member.RankedRatingBefore = player.rank_points;
                room.Members.Add(member);
                _rankedRoomOf[player.id] = room.Code;
                _rankedQueue.Remove(item);
            }
            while (room.Members.Count < RankedTableSize)
            {
                room.Members.Add(NewBot(room, room.Members.Count));
            }
            _rooms[room.Code] = room;
            AddSystemLine(room, "Ranked match found. Vote to start.");
            return SearchView(account, room, null);
        }

        private object RankedVote(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            if (!room.IsRanked)
            {
                throw new ApiError(409, "not_ranked", "Start votes are for ranked tables only.");
            }
            RequireWaiting(room);
            me.RankedVote = request.Bool("vote");
            Touch(room);
            if (room.Members.Count(member => !member.IsBot && member.RankedVote) >= room.RankedVoteRequired)
            {
                StartMatch(room);
            }
            return RoomView(room, request.Account);
        }

        /// <summary>
        /// Works out each human seat's IRP from its placement and saves it on their accounts. Bots
        /// are placed but not rated, so they have no entry (the client keys the entries by user id).
        /// </summary>
        private RankedMatchResult[] ApplyRankedResults(Match match, List<GamePlayer> standing)
        {
            var results = new List<RankedMatchResult>();
            for (int index = 0; index < standing.Count; index++)
            {
                GamePlayer player = standing[index];
                int placement = index + 1;
                if (player.IsBot)
                {
                    continue;
                }
                bool won = placement == 1;
                _accounts.TryGetValue(player.UserId ?? string.Empty, out Account account);
                RankedRecord record = player.IsBot || account == null ? new RankedRecord() : account.Ranked;
                var result = new RankedMatchResult
                {
                    user_id = player.UserId,
                    seat = player.Seat,
                    name = player.Name,
                    placement = placement,
                    player_count = standing.Count,
                    placement_matches_required = PlacementRequired,
                    round_wins = player.RoundWins,
                    thirties = player.Thirties,
                    perfect_thirty_ones = player.PerfectThirtyOnes,
                    lives_inflicted = player.LivesInflicted,
                    lives_lost = player.LivesLost,
                    eliminations = player.Eliminations,
                    successful_knocks = player.SuccessfulKnocks,
                    bad_knocks = player.BadKnocks,
                    afk_turns = player.AfkTurns,
                    placement_points = (standing.Count + 1 - 2 * placement) * 10,
                    win_points = won ? 10 : 0,
                    round_points = 2 * player.RoundWins,
                    life_points = player.LivesInflicted - player.LivesLost,
                    hand_points = player.Thirties + 2 * player.PerfectThirtyOnes,
                    knock_points = 2 * (player.SuccessfulKnocks - player.BadKnocks),
                    afk_points = -5 * player.AfkTurns,
                    streak_points = won && record.WinStreak >= 2 ? 5 : 0,
                    rating_before = account?.rank_points ?? 0,
                    irp_before = record.Irp,
                    rank_stage_before = record.Stage,
                    rank_key_before = RankKey(record),
                    rank_label_before = RankKey(record),
                    promotion_ready_before = record.PromotionReady
                };
                int delta = result.placement_points + result.win_points + result.round_points + result.life_points
                    + result.hand_points + result.knock_points + result.afk_points + result.streak_points;

                if (record.PlacementMatches < PlacementRequired)
                {
                    result.placement_match = true;
                    record.PlacementMatches++;
                    record.Irp = Math.Max(0, record.Irp + delta);
                    if (record.PlacementMatches == PlacementRequired)
                    {
                        result.placed = true;
                        record.Stage = Math.Min(3, record.Irp / 50);
                        record.Irp = Math.Min(99, record.Irp - record.Stage * 50);
                    }
                }
                else if (record.Stage == Ladder.Length - 1)
                {
                    record.Irp = Math.Max(0, record.Irp + delta);
                }
                else if (record.PromotionReady && won)
                {
                    record.Stage++;
                    record.Irp = 0;
                    record.PromotionReady = false;
                    result.promoted = true;
                }
                else
                {
                    record.Irp = Math.Clamp(record.Irp + delta, 0, 100);
                    record.PromotionReady = record.Irp >= 100;
                }
                record.Matches++;
                record.Wins += won ? 1 : 0;
                record.TopThree += placement <= 3 ? 1 : 0;
                record.RoundWins += player.RoundWins;
                record.Thirties += player.Thirties;
                record.PerfectThirtyOnes += player.PerfectThirtyOnes;
                record.LivesInflicted += player.LivesInflicted;
                record.LivesLost += player.LivesLost;
                record.Eliminations += player.Eliminations;
                record.EarlyKnocks += player.EarlyKnocks;
                record.AfkTurns += player.AfkTurns;
                record.WinStreak = won ? record.WinStreak + 1 : 0;
                record.BestWinStreak = Math.Max(record.BestWinStreak, record.WinStreak);

                if (account != null)
                {
                    account.rank_points = Math.Max(0, account.rank_points + delta);
                }
                result.rating_after = account != null ? account.rank_points : delta;
                result.rating_delta = result.rating_after - result.rating_before;
                result.irp_after = record.Irp;
                result.rank_stage_after = record.Stage;
                result.rank_key_after = RankKey(record);
                result.rank_label_after = RankKey(record);
                result.promotion_ready_after = record.PromotionReady;
                result.placement_matches_after = record.PlacementMatches;
                result.win_streak = record.WinStreak;
                results.Add(result);
            }
            return results.OrderBy(result => result.seat).ToArray();
        }
    }
}
