// A stand-in for the game's server: rooms (browse, create, join, lobby, host tools, chat, reports)
// and the room state each member reads. The match itself is in Match.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Showdown31.GameServer
{
    internal sealed class Room
    {
        internal string Code;
        internal string Name;
        internal string Visibility;
        internal string Password = string.Empty;
        internal string BotDifficulty;
        internal string GameMode;
        internal string TeamAssignment;
        internal string Status = "waiting";
        internal string RankedMatchId = string.Empty;
        internal int MaxPlayers;
        internal int StartingLives;
        internal int TeamSize;
        internal int Version = 1;
        internal int RankedVoteRequired;
        internal bool AllowSpectators;
        internal bool ShowTeammateCards;
        internal bool IsRanked;
        internal Match Game;
        internal long NextChatId = 1;
        internal readonly List<Member> Members = new List<Member>();
        internal readonly List<ChatLine> Chat = new List<ChatLine>();
        internal readonly Dictionary<string, string> InviteTokens = new Dictionary<string, string>();

        internal IEnumerable<Member> Players => Members.Where(member => !member.IsSpectator);
        internal Member Host => Members.FirstOrDefault(member => member.IsHost);
        internal bool Teams => GameMode == "teams";
    }

    internal sealed class Member
    {
        internal string MemberId;
        internal string UserId;
        internal string DisplayName;
        internal string CardBackKey = string.Empty;
        internal int SeatIndex;
        internal int TeamId;
        internal int RankedRatingBefore;
        internal bool IsHost;
        internal bool IsBot;
        internal bool Ready;
        internal bool IsSpectator;
        internal bool RankedVote;
    }

    internal sealed class ChatLine
    {
        internal long Id;
        internal string Sender;
        internal string Channel;
        internal string Message;
        internal int TeamId;
    }

    internal sealed partial class GameServerState
    {
        private static readonly string[] ReportReasons = { "cheating_boosting", "harassment", "offensive_chat", "afk_griefing", "exploit_abuse", "other" };
        private static readonly string[] BotNames = { "Ace", "Blitz", "Clover", "Dealer", "Echo", "Flush", "Gambit", "Hazard", "Ivy", "Jinx" };

        private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>(StringComparer.OrdinalIgnoreCase);
        private readonly List<object> _playerReports = new List<object>();

        private void AddRoomRoutes()
        {
            _routes["GET /rooms/browse"] = Browse;
            _routes["POST /rooms/create"] = CreateRoom;
            _routes["POST /rooms/join"] = JoinRoom;
            _routes["GET /rooms/state"] = request => RoomView(MemberRoom(request, request.Query("code"), out _), request.Account);
            _routes["POST /rooms/ready"] = SetReady;
            _routes["POST /rooms/seat"] = SetSeat;
            _routes["POST /rooms/team"] = SetTeam;
            _routes["POST /rooms/settings"] = ChangeSettings;
            _routes["POST /rooms/add-bot"] = AddBot;
            _routes["POST /rooms/remove-bot"] = RemoveBot;
            _routes["POST /rooms/kick"] = Kick;
            _routes["POST /rooms/start"] = StartRoom;
            _routes["POST /rooms/action"] = RoomAction;
            _routes["POST /rooms/leave"] = LeaveRoom;
            _routes["GET /rooms/chat"] = ChatList;
            _routes["POST /rooms/chat"] = ChatSend;
            _routes["POST /reports/player"] = ReportPlayer;
        }

        private Room FindRoom(string code)
        {
            if (code.Length == 0 || !_rooms.TryGetValue(code, out Room room))
            {
                throw new ApiError(400, "room_not_found", "No room has the code '" + code + "'.");
            }
            return room;
        }

        /// <summary>The room of the code, which the caller must be a member of.</summary>
        private Room MemberRoom(ApiRequest request, string code, out Member me)
        {
            Room room = FindRoom(code);
            string userId = request.Account.id;
            me = room.Members.FirstOrDefault(member => !member.IsBot && member.UserId == userId);
            if (me == null)
            {
                throw new ApiError(403, "not_room_member", "You are not in room " + room.Code + ".");
            }
            return room;
        }

        private Room HostRoom(ApiRequest request, out Member me)
        {
            Room room = MemberRoom(request, request.Str("code"), out me);
            if (!me.IsHost)
            {
                throw new ApiError(403, "not_host", "Only the host can do that.");
            }
            if (room.IsRanked)
            {
                throw new ApiError(403, "ranked_room", "Ranked tables are set up by matchmaking.");
            }
            RequireWaiting(room);
            return room;
        }

        private static void RequireWaiting(Room room)
        {
            if (room.Status != "waiting")
            {
                throw new ApiError(409, "match_in_progress", "That can only be done in the lobby, before the match starts.");
            }
        }

        private static void Touch(Room room)
        {
            room.Version++;
        }

        private static void AddSystemLine(Room room, string text)
        {
            room.Chat.Add(new ChatLine { Id = room.NextChatId++, Sender = "SYSTEM", Channel = "all", Message = text });
            if (room.Chat.Count > 100)
            {
                room.Chat.RemoveAt(0);
            }
        }

        private string NewRoomCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code;
            do
            {
                code = new string(Enumerable.Range(0, 6).Select(_ => letters[Random.Shared.Next(letters.Length)]).ToArray());
            }
            while (_rooms.ContainsKey(code));
            return code;
        }

        private static int FreeSeat(Room room)
        {
            for (int seat = 0; seat < room.MaxPlayers; seat++)
            {
                if (!room.Players.Any(member => member.SeatIndex == seat))
                {
                    return seat;
                }
            }
            return -1;
        }

        private static Member NewHumanMember(Account account, string cardBackKey)
        {
            return new Member { MemberId = "m_" + NewToken(6), UserId = account.id, DisplayName = account.username, CardBackKey = cardBackKey };
        }

        private object Browse(ApiRequest request)
        {
            _ = request.Account;
            var rooms = _rooms.Values
                .Where(room => room.Visibility == "public" && !room.IsRanked)
                .Select(room => new
                {
                    code = room.Code,
                    name = room.Name,
                    host_name = room.Host?.DisplayName ?? string.Empty,
                    visibility = room.Visibility,
                    password_required = room.Password.Length > 0,
                    max_players = room.MaxPlayers,
                    player_count = room.Players.Count(),
                    starting_lives = room.StartingLives,
                    bot_difficulty = room.BotDifficulty,
                    game_mode = room.GameMode,
                    allow_spectators = room.AllowSpectators,
                    spectator_count = room.Members.Count(member => member.IsSpectator),
                    team_size = room.TeamSize,
                    team_assignment = room.TeamAssignment,
                    show_teammate_cards = room.ShowTeammateCards,
                    is_ranked = room.IsRanked,
                    status = room.Status,
                    joinable_in_progress = room.Status != "waiting" && room.AllowSpectators,
                    player_names = room.Players.OrderBy(member => member.SeatIndex).Select(member => member.DisplayName).ToArray(),
                    ping_ms = 0
                })
                .ToArray();
            return new { rooms };
        }

        /// <summary>Checks and applies the table settings shared by create and settings.</summary>
        private static void ApplySettings(Room room, ApiRequest request)
        {
            string visibility = request.Str("visibility").ToLowerInvariant();
            string difficulty = request.Str("bot_difficulty").ToLowerInvariant();
            string mode = request.Str("game_mode").ToLowerInvariant();
            string assignment = request.Str("team_assignment").ToLowerInvariant();
            int maxPlayers = request.Int("max_players");
            int lives = request.Int("starting_lives");
            int teamSize = request.Int("team_size");
            if (visibility != "public" && visibility != "private")
            {
                throw new ApiError(400, "invalid_visibility", "visibility must be public or private.");
            }
            if (difficulty != "easy" && difficulty != "normal" && difficulty != "hard")
            {
                throw new ApiError(400, "invalid_bot_difficulty", "bot_difficulty must be easy, normal or hard.");
            }
            if (mode != "casual" && mode != "teams")
            {
                throw new ApiError(400, "invalid_game_mode", "game_mode must be casual or teams; ranked tables come from ranked search.");
            }
            if (maxPlayers < 2 || maxPlayers > 10)
            {
                throw new ApiError(400, "invalid_max_players", "max_players must be 2 to 10.");
            }
            if (lives < 2 || lives > 10)
            {
                throw new ApiError(400, "invalid_starting_lives", "starting_lives must be 2 to 10.");
            }
            if (mode == "teams" && (teamSize < 2 || teamSize > 3 || (assignment != "random" && assignment != "pick")))
            {
                throw new ApiError(400, "invalid_teams", "Teams need team_size 2 or 3 and team_assignment random or pick.");
            }
            if (maxPlayers < room.Players.Count())
            {
                throw new ApiError(409, "too_many_players", "More players are seated than max_players allows.");
            }
            string name = request.Str("name");
            room.Name = name.Length == 0 ? room.Name : name.Length > 40 ? name.Substring(0, 40) : name;
            room.Visibility = visibility;
            room.BotDifficulty = difficulty;
            room.GameMode = mode;
            room.MaxPlayers = maxPlayers;
            room.StartingLives = lives;
            room.TeamSize = teamSize >= 2 && teamSize <= 3 ? teamSize : 2;
            room.TeamAssignment = assignment == "pick" ? "pick" : "random";
            room.AllowSpectators = request.Bool("allow_spectators");
            room.ShowTeammateCards = request.Bool("show_teammate_cards");
            foreach (Member member in room.Members)
            {
                if (!room.Teams || room.TeamAssignment != "pick")
                {
                    member.TeamId = 0;
                }
            }
        }

        private object CreateRoom(ApiRequest request)
        {
            Account account = request.Account;
            var room = new Room { Code = NewRoomCode(), Name = account.username + "'s Room", Password = request.Str("password") };
            ApplySettings(room, request);
            Member me = NewHumanMember(account, request.Str("card_back_key"));
            me.IsHost = true;
            room.Members.Add(me);
            _rooms[room.Code] = room;
            AddSystemLine(room, me.DisplayName + " created the room.");
            return RoomView(room, account);
        }

        private object JoinRoom(ApiRequest request)
        {
            Account account = request.Account;
            Room room = FindRoom(request.Str("code"));
            if (room.Members.Any(member => !member.IsBot && member.UserId == account.id))
            {
                return RoomView(room, account);
            }
            if (room.IsRanked)
            {
                throw new ApiError(403, "ranked_room", "Ranked tables are joined through ranked search.");
            }
            string inviteToken = request.Str("invite_token");
            bool invited = inviteToken.Length > 0 && room.InviteTokens.TryGetValue(inviteToken, out string invitedUser) && invitedUser == account.id;
            if (!invited && room.Password.Length > 0 && room.Password != request.Str("password"))
            {
                throw new ApiError(403, "wrong_password", "Wrong room password.");
            }
            Member me = NewHumanMember(account, request.Str("card_back_key"));
            int seat = room.Status == "waiting" ? FreeSeat(room) : -1;
            if (seat < 0)
            {
                if (!room.AllowSpectators)
                {
                    throw new ApiError(409, room.Status == "waiting" ? "room_full" : "match_in_progress",
                        room.Status == "waiting" ? "The room is full." : "The match has started and this room has no spectators.");
                }
                me.IsSpectator = true;
                seat = -1;
            }
            me.SeatIndex = seat;
            if (invited)
            {
                room.InviteTokens.Remove(inviteToken);
            }
            room.Members.Add(me);
            AddSystemLine(room, me.DisplayName + (me.IsSpectator ? " is watching." : " joined the room."));
            Touch(room);
            return RoomView(room, account);
        }

        private object SetReady(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            RequireWaiting(room);
            if (me.IsSpectator)
            {
                throw new ApiError(403, "spectator", "Spectators do not ready up.");
            }
            me.Ready = request.Bool("ready");
            string cardBack = request.Str("card_back_key");
            me.CardBackKey = cardBack.Length > 0 ? cardBack : me.CardBackKey;
            Touch(room);
            return RoomView(room, request.Account);
        }

        private object SetSeat(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            RequireWaiting(room);
            int seat = request.Int("seat_index", -1);
            if (me.IsSpectator || room.IsRanked)
            {
                throw new ApiError(403, "seat_locked", "You cannot change seats here.");
            }
            if (seat < 0 || seat >= room.MaxPlayers)
            {
                throw new ApiError(400, "invalid_seat", "There is no seat " + (seat + 1) + " at this table.");
            }
            Member occupant = room.Players.FirstOrDefault(member => member.SeatIndex == seat);
            if (occupant != null && !occupant.IsBot)
            {
                throw new ApiError(409, "seat_taken", "Another player sits there.");
            }
            if (occupant != null)
            {
                occupant.SeatIndex = me.SeatIndex;
            }
            me.SeatIndex = seat;
            Touch(room);
            return RoomView(room, request.Account);
        }

        private object SetTeam(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            RequireWaiting(room);
            int teamId = request.Int("team_id");
            if (!room.Teams || room.TeamAssignment != "pick" || me.IsSpectator)
            {
                throw new ApiError(403, "teams_not_picked", "Teams are not picked by players at this table.");
            }
            int teamCount = Math.Max(2, room.MaxPlayers / room.TeamSize);
            if (teamId < 1 || teamId > teamCount)
            {
                throw new ApiError(400, "invalid_team", "Pick a team from 1 to " + teamCount + ".");
            }
            if (room.Players.Count(member => member != me && member.TeamId == teamId) >= room.TeamSize)
            {
                throw new ApiError(409, "team_full", "That team is full.");
            }
            me.TeamId = teamId;
            Touch(room);
            return RoomView(room, request.Account);
        }

        private object ChangeSettings(ApiRequest request)
        {
            Room room = HostRoom(request, out _);
            ApplySettings(room, request);
            Touch(room);
            return RoomView(room, request.Account);
        }

        private object AddBot(ApiRequest request)
        {
            Room room = HostRoom(request, out _);
            int seat = FreeSeat(room);
            if (seat < 0)
            {
                throw new ApiError(409, "room_full", "Every seat is taken.");
            }
            room.Members.Add(NewBot(room, seat));
            Touch(room);
            return RoomView(room, request.Account);
        }

        private static Member NewBot(Room room, int seat)
        {
            string name = BotNames.Select(item => "Bot " + item).FirstOrDefault(item => !room.Members.Any(member => member.DisplayName == item))
                ?? "Bot " + (seat + 1);
            return new Member { MemberId = "b_" + NewToken(6), UserId = string.Empty, DisplayName = name, SeatIndex = seat, IsBot = true, Ready = true, RankedVote = true };
        }

        private object RemoveBot(ApiRequest request)
        {
            Room room = HostRoom(request, out _);
            Member bot = room.Members.FirstOrDefault(member => member.MemberId == request.Str("member_id"));
            if (bot == null || !bot.IsBot)
            {
                throw new ApiError(400, "not_a_bot", "That member is not a bot at this table.");
            }
            room.Members.Remove(bot);
            Touch(room);
            return RoomView(room, request.Account);
        }

        private object Kick(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            if (!me.IsHost || room.IsRanked)
            {
                throw new ApiError(403, "not_host", "Only the host can remove players.");
            }
            Member target = room.Members.FirstOrDefault(member => member.MemberId == request.Str("member_id"));
            if (target == null || target == me)
            {
                throw new ApiError(400, "invalid_member", "That member cannot be removed.");
            }
            RemoveMember(room, target, " was removed by the host.");
            return RoomView(room, request.Account);
        }

        private object StartRoom(ApiRequest request)
        {
            Room room = HostRoom(request, out _);
            List<Member> players = room.Players.ToList();
            if (players.Count < 2)
            {
                throw new ApiError(409, "not_enough_players", "A match needs at least 2 players.");
            }
            if (!request.Bool("force") && players.Any(member => !member.IsBot && !member.Ready))
            {
                throw new ApiError(409, "players_not_ready", "Every player must be ready (or force the start).");
            }
            if (room.Teams)
            {
                int required = Math.Max(4, room.TeamSize * 2);
                if (players.Count < required || players.Count % room.TeamSize != 0)
                {
                    throw new ApiError(409, "teams_incomplete", "Teams need " + required + "+ players in complete groups of " + room.TeamSize + ".");
                }
                if (room.TeamAssignment == "pick")
                {
                    if (players.Any(member => member.TeamId <= 0 && !member.IsBot) ||
                        players.Where(member => member.TeamId > 0).GroupBy(member => member.TeamId).Any(group => group.Count() > room.TeamSize))
                    {
                        throw new ApiError(409, "teams_incomplete", "Every player must pick a team that is not over-full.");
                    }
                    foreach (Member bot in players.Where(member => member.TeamId <= 0))
                    {
                        bot.TeamId = Enumerable.Range(1, players.Count / room.TeamSize).FirstOrDefault(team => players.Count(member => member.TeamId == team) < room.TeamSize);
                    }
                    if (players.Any(member => member.TeamId <= 0) || players.GroupBy(member => member.TeamId).Any(group => group.Count() != room.TeamSize))
                    {
                        throw new ApiError(409, "teams_incomplete", "Every team must have exactly " + room.TeamSize + " players.");
                    }
                }
                else
                {
                    List<Member> shuffled = players.OrderBy(_ => Random.Shared.Next()).ToList();
                    for (int i = 0; i < shuffled.Count; i++)
                    {
                        shuffled[i].TeamId = i / room.TeamSize + 1;
                    }
                }
            }
            StartMatch(room);
            return RoomView(room, request.Account);
        }

        private object RoomAction(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            string action = request.Str("action");
            if (action == "next_round" || action == "new_match")
            {
                if (!me.IsHost)
                {
                    throw new ApiError(403, "not_host", "Only the host can start the next round.");
                }
                if (action == "next_round")
                {
                    NextRound(room);
                }
                else
                {
                    NewMatch(room);
                }
            }
            else
            {
                PlayerAction(room, me, action, request.Str("card"), request.Str("team_mode"), request.Str("target_member_id"), request.Int("target_card_index", -1));
            }
            return RoomView(room, request.Account);
        }

        private object LeaveRoom(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            RemoveMember(room, me, " left the room.");
            return new { left = true };
        }

        /// <summary>
        /// Takes a member out of the room (leave or kick): their match seat is given up, the host
        /// passes to the next human, and a room with no humans left is closed.
        /// </summary>
        private void RemoveMember(Room room, Member member, string reason)
        {
            room.Members.Remove(member);
            if (room.Game != null)
            {
                PlayerLeft(room, member.MemberId);
            }
            if (member.IsHost)
            {
                Member next = room.Members.Where(item => !item.IsBot).OrderBy(item => item.IsSpectator).ThenBy(item => item.SeatIndex).FirstOrDefault();
                if (next != null)
                {
                    next.IsHost = true;
                }
            }
            if (!room.Members.Any(item => !item.IsBot))
            {
                _rooms.Remove(room.Code);
                return;
            }
            if (room.IsRanked)
            {
                room.RankedVoteRequired = room.Members.Count(item => !item.IsBot);
            }
            AddSystemLine(room, member.DisplayName + reason);
            Touch(room);
        }

        private object ChatList(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Query("code"), out Member me);
            var messages = room.Chat
                .Where(line => line.Channel != "team" || (line.TeamId > 0 && line.TeamId == me.TeamId))
                .Select(line => new { id = line.Id, sender = line.Sender, channel = line.Channel, message = line.Message })
                .ToArray();
            return new { messages };
        }

        private object ChatSend(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            string message = request.Str("message");
            string channel = request.Str("channel").Length == 0 ? "all" : request.Str("channel").ToLowerInvariant();
            if (message.Length == 0 || message.Length > 200)
            {
                throw new ApiError(400, "invalid_message", "A chat message is 1 to 200 characters.");
            }
            if (channel != "all" && channel != "team")
            {
                throw new ApiError(400, "invalid_channel", "channel must be all or team.");
            }
            if (channel == "team" && (!room.Teams || me.TeamId <= 0))
            {
                throw new ApiError(409, "no_team", "You have no team to talk to.");
            }
            var line = new ChatLine { Id = room.NextChatId++, Sender = me.DisplayName, Channel = channel, Message = message, TeamId = me.TeamId };
            room.Chat.Add(line);
            if (room.Chat.Count > 100)
            {
                room.Chat.RemoveAt(0);
            }
            return new { id = line.Id, sender = line.Sender, channel = line.Channel, message = line.Message };
        }

        private object ReportPlayer(ApiRequest request)
        {
            Room room = MemberRoom(request, request.Str("code"), out Member me);
            string targetId = request.Str("target_member_id");
            string reason = request.Str("reason");
            string details = request.Str("details");
            bool inMatch = room.Game != null && room.Game.Players.Any(player => player.MemberId == targetId);
            Member target = room.Members.FirstOrDefault(member => member.MemberId == targetId);
            if ((target == null && !inMatch) || targetId == me.MemberId)
            {
                throw new ApiError(400, "invalid_target", "That player cannot be reported from this room.");
            }
            if (!ReportReasons.Contains(reason))
            {
                throw new ApiError(400, "invalid_reason", "reason must be one of: " + string.Join(", ", ReportReasons) + ".");
            }
            if (details.Length > 500)
            {
                throw new ApiError(400, "details_too_long", "details are at most 500 characters.");
            }
            _playerReports.Add(new { room = room.Code, reporter = request.Account.id, target = targetId, reason, details, at = Iso(NowMs()) });
            return new { reported = true };
        }

        /// <summary>The room as one member sees it (OnlineRoomState).</summary>
        private object RoomView(Room room, Account viewer)
        {
            Member me = room.Members.FirstOrDefault(member => !member.IsBot && member.UserId == viewer.id);
            Member host = room.Host;
            return new
            {
                code = room.Code,
                name = room.Name,
                host_user_id = host?.UserId ?? string.Empty,
                host_name = host?.DisplayName ?? string.Empty,
                visibility = room.Visibility,
                password_required = room.Password.Length > 0,
                max_players = room.MaxPlayers,
                starting_lives = room.StartingLives,
                bot_difficulty = room.BotDifficulty,
                game_mode = room.GameMode,
                allow_spectators = room.AllowSpectators,
                spectator_count = room.Members.Count(member => member.IsSpectator),
                team_size = room.TeamSize,
                team_assignment = room.TeamAssignment,
                show_teammate_cards = room.ShowTeammateCards,
                is_ranked = room.IsRanked,
                ranked_match_id = room.RankedMatchId,
                ranked_vote_yes = room.IsRanked ? room.Members.Count(member => !member.IsBot && member.RankedVote) : 0,
                ranked_vote_required = room.RankedVoteRequired,
                status = room.Status,
                version = room.Version,
                is_host = me != null && me.IsHost,
                my_member_id = me?.MemberId ?? string.Empty,
                members = room.Members.OrderBy(member => member.IsSpectator).ThenBy(member => member.SeatIndex).Select(member => new
                {
                    member_id = member.MemberId,
                    user_id = member.UserId,
                    display_name = member.DisplayName,
                    seat_index = member.SeatIndex,
                    is_host = member.IsHost,
                    is_bot = member.IsBot,
                    ready = member.IsBot || member.Ready,
                    is_spectator = member.IsSpectator,
                    team_id = member.TeamId,
                    card_back_key = member.CardBackKey,
                    ranked_start_vote = member.RankedVote,
                    ranked_rating_before = member.RankedRatingBefore
                }).ToArray(),
                game = room.Game == null ? null : GameView(room, me)
            };
        }
    }
}
