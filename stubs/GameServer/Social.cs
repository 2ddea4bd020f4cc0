// A stand-in for the game's server: social (presence, search, friends, blocks, room and party
// invites, parties).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Showdown31.GameServer
{
    internal sealed class RecentPlayer
    {
        internal int Count;
        internal long LastMs;
    }

    internal sealed class FriendRequest
    {
        internal string Id;
        internal string From;
        internal string To;
        internal long CreatedMs;
    }

    internal sealed class Invite
    {
        internal string Id;
        internal string Type;
        internal string From;
        internal string To;
        internal string RoomCode;
        internal string PartyId;
        internal long ExpiresMs;
    }

    internal sealed class Party
    {
        internal string Id;
        internal string LeaderId;
        internal readonly List<string> MemberIds = new List<string>();
    }

    internal sealed partial class GameServerState
    {
        private const long OnlineWindowMs = 60000;
        private const long InviteLifetimeMs = 10 * 60000;

        private readonly List<FriendRequest> _friendRequests = new List<FriendRequest>();
        private readonly List<Invite> _invites = new List<Invite>();
        private readonly Dictionary<string, Party> _parties = new Dictionary<string, Party>();

        private void AddSocialRoutes()
        {
            _routes["GET /social/summary"] = SocialSummary;
            _routes["POST /social/heartbeat"] = request => new { notification_count = NotificationCount(request.Account), party = PartyView(request.Account) };
            _routes["GET /social/search"] = SocialSearch;
            _routes["POST /social/friends/request"] = RequestFriend;
            _routes["POST /social/friends/respond"] = RespondFriend;
            _routes["POST /social/friends/remove"] = RemoveFriend;
            _routes["POST /social/block"] = Block;
            _routes["POST /social/unblock"] = Unblock;
            _routes["POST /social/invites"] = SendInvite;
            _routes["POST /social/invites/respond"] = RespondInvite;
            _routes["POST /social/party/leave"] = LeaveParty;
        }

        private void RecordRecentPlayers(List<string> userIds)
        {
            foreach (string id in userIds.Where(_accounts.ContainsKey))
            {
                foreach (string other in userIds.Where(item => item != id))
                {
                    if (!_accounts[id].RecentPlayers.TryGetValue(other, out RecentPlayer recent))
                    {
                        recent = _accounts[id].RecentPlayers[other] = new RecentPlayer();
                    }
                    recent.Count++;
                    recent.LastMs = NowMs();
                }
            }
        }

        private Account OtherUser(Account me, string userId)
        {
            if (!_accounts.TryGetValue(userId, out Account user))
            {
                throw new ApiError(400, "user_not_found", "No player has that id.");
            }
            if (user == me)
            {
                throw new ApiError(400, "self_target", "That is your own account.");
            }
            return user;
        }

        private static void RequireNotBlocked(Account me, Account user)
        {
            if (me.Blocked.Contains(user.id) || user.Blocked.Contains(me.id))
            {
                throw new ApiError(403, "blocked", "One of you has blocked the other.");
            }
        }

        private object SocialUser(Account viewer, Account user)
        {
            Room room = _rooms.Values.FirstOrDefault(item => item.Members.Any(member => !member.IsBot && member.UserId == user.id));
            bool online = NowMs() - user.LastSeenMs < OnlineWindowMs;
            bool shareRoom = room != null && online && room.Visibility == "public" && !room.IsRanked;
            viewer.RecentPlayers.TryGetValue(user.id, out RecentPlayer recent);
            return new
            {
                user_id = user.id,
                username = user.username,
                online,
                presence = !online ? "offline" : room == null ? "online" : room.Status == "playing" ? "in_match" : "in_lobby",
                room_code = shareRoom ? room.Code : string.Empty,
                room_name = shareRoom ? room.Name : string.Empty,
                room_visibility = shareRoom ? room.Visibility : string.Empty,
                is_friend = viewer.Friends.Contains(user.id),
                is_blocked = viewer.Blocked.Contains(user.id),
                last_played_at = recent == null ? string.Empty : Iso(recent.LastMs),
                matches_together = recent?.Count ?? 0
            };
        }

        private object PartyView(Account account)
        {
            if (account.PartyId == null || !_parties.TryGetValue(account.PartyId, out Party party))
            {
                return null;
            }
            return new
            {
                party_id = party.Id,
                leader_user_id = party.LeaderId,
                status = "open",
                members = party.MemberIds.Select(id => SocialUser(account, _accounts[id])).ToArray()
            };
        }

        private List<Invite> PendingInvites(Account account)
        {
            long now = NowMs();
            _invites.RemoveAll(invite => invite.ExpiresMs <= now);
            return _invites.Where(invite => invite.To == account.id).ToList();
        }

        private int NotificationCount(Account account)
        {
            return _friendRequests.Count(request => request.To == account.id) + PendingInvites(account).Count;
        }

        private object RequestView(FriendRequest request, bool incoming)
        {
            Account other = _accounts[incoming ? request.From : request.To];
            return new
            {
                request_id = request.Id,
                user_id = other.id,
                username = other.username,
                direction = incoming ? "incoming" : "outgoing",
                created_at = Iso(request.CreatedMs)
            };
        }

        private object SocialSummary(ApiRequest request)
        {
            Account me = request.Account;
            return new
            {
                friends = me.Friends.Select(id => SocialUser(me, _accounts[id])).ToArray(),
                incoming_requests = _friendRequests.Where(item => item.To == me.id).Select(item => RequestView(item, true)).ToArray(),
                outgoing_requests = _friendRequests.Where(item => item.From == me.id).Select(item => RequestView(item, false)).ToArray(),
                recent_players = me.RecentPlayers.OrderByDescending(pair => pair.Value.LastMs).Take(20).Select(pair => SocialUser(me, _accounts[pair.Key])).ToArray(),
                blocked = me.Blocked.Select(id => SocialUser(me, _accounts[id])).ToArray(),
                invites = PendingInvites(me).Select(invite => new
                {
                    invite_id = invite.Id,
                    invite_type = invite.Type,
                    sender_user_id = invite.From,
                    sender_name = _accounts[invite.From].username,
                    room_code = invite.RoomCode,
                    room_name = invite.RoomCode.Length > 0 && _rooms.TryGetValue(invite.RoomCode, out Room room) ? room.Name : string.Empty,
                    party_id = invite.PartyId,
                    expires_at = Iso(invite.ExpiresMs)
                }).ToArray(),
                party = PartyView(me),
                notification_count = NotificationCount(me)
            };
        }

        private object SocialSearch(ApiRequest request)
        {
            Account me = request.Account;
            string query = request.Query("q");
            if (query.Length == 0)
            {
                throw new ApiError(400, "empty_query", "Type a name to search for.");
            }
            var users = _accounts.Values
                .Where(user => user != me && !user.Blocked.Contains(me.id) && user.username.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(user => user.username.Length)
                .Take(20)
                .Select(user => SocialUser(me, user))
                .ToArray();
            return new { users };
        }

        private static void MakeFriends(Account a, Account b)
        {
            a.Friends.Add(b.id);
            b.Friends.Add(a.id);
        }

        private object RequestFriend(ApiRequest request)
        {
            Account me = request.Account;
            Account user = OtherUser(me, request.Str("target_user_id"));
            RequireNotBlocked(me, user);
            if (me.Friends.Contains(user.id))
            {
                throw new ApiError(409, "already_friends", "You are already friends.");
            }
            if (_friendRequests.Any(item => item.From == me.id && item.To == user.id))
            {
                throw new ApiError(409, "request_pending", "Your friend request is already waiting.");
            }
            FriendRequest theirs = _friendRequests.FirstOrDefault(item => item.From == user.id && item.To == me.id);
            if (theirs != null)
            {
                _friendRequests.Remove(theirs);
                MakeFriends(me, user);
                return new { saved = true, request_id = theirs.Id };
            }
            var friendRequest = new FriendRequest { Id = "fr_" + NewToken(6), From = me.id, To = user.id, CreatedMs = NowMs() };
            _friendRequests.Add(friendRequest);
            return new { saved = true, request_id = friendRequest.Id };
        }

        private object RespondFriend(ApiRequest request)
        {
            Account me = request.Account;
            string action = request.Str("action").ToLowerInvariant();
            FriendRequest friendRequest = _friendRequests.FirstOrDefault(item => item.Id == request.Str("request_id") && item.To == me.id);
            if (friendRequest == null)
            {
                throw new ApiError(400, "request_not_found", "No such friend request is waiting for you.");
            }
            if (action != "accept" && action != "decline")
            {
                throw new ApiError(400, "invalid_action", "action must be accept or decline.");
            }
            _friendRequests.Remove(friendRequest);
            if (action == "accept")
            {
                MakeFriends(me, _accounts[friendRequest.From]);
            }
            return new { saved = true, request_id = friendRequest.Id };
        }

        private object RemoveFriend(ApiRequest request)
        {
            Account me = request.Account;
            string friendId = request.Str("friend_user_id");
            if (!me.Friends.Remove(friendId))
            {
                throw new ApiError(409, "not_friends", "That player is not on your friends list.");
            }
            _accounts[friendId].Friends.Remove(me.id);
            return new { saved = true };
        }

        private object Block(ApiRequest request)
        {
            Account me = request.Account;
            Account user = OtherUser(me, request.Str("target_user_id"));
            me.Blocked.Add(user.id);
            me.Friends.Remove(user.id);
            user.Friends.Remove(me.id);
            _friendRequests.RemoveAll(item => (item.From == me.id && item.To == user.id) || (item.From == user.id && item.To == me.id));
            _invites.RemoveAll(item => (item.From == me.id && item.To == user.id) || (item.From == user.id && item.To == me.id));
            return new { saved = true };
        }

        private object Unblock(ApiRequest request)
        {
            Account me = request.Account;
            if (!me.Blocked.Remove(request.Str("target_user_id")))
            {
                throw new ApiError(409, "not_blocked", "That player is not blocked.");
            }
            return new { saved = true };
        }

        private object SendInvite(ApiRequest request)
        {
            Account me = request.Account;
            Account user = OtherUser(me, request.Str("recipient_user_id"));
            RequireNotBlocked(me, user);
            string type = request.Str("invite_type").ToLowerInvariant();
            var invite = new Invite { Id = "inv_" + NewToken(6), Type = type, From = me.id, To = user.id, RoomCode = string.Empty, PartyId = string.Empty, ExpiresMs = NowMs() + InviteLifetimeMs };
            if (type == "room")
            {
                Room room = MemberRoom(request, request.Str("room_code"), out _);
                if (room.Members.Any(member => member.UserId == user.id))
                {
                    throw new ApiError(409, "already_in_room", user.username + " is already in the room.");
                }
                invite.RoomCode = room.Code;
            }
            else if (type == "party")
            {
                if (me.PartyId == null)
                {
                    var party = new Party { Id = "p_" + NewToken(6), LeaderId = me.id };
                    party.MemberIds.Add(me.id);
                    _parties[party.Id] = party;
                    me.PartyId = party.Id;
                }
                if (user.PartyId == me.PartyId)
                {
                    throw new ApiError(409, "already_in_party", user.username + " is already in your party.");
                }
                invite.PartyId = me.PartyId;
            }
            else
            {
                throw new ApiError(400, "invalid_invite_type", "invite_type must be room or party.");
            }
            _invites.RemoveAll(item => item.From == me.id && item.To == user.id && item.Type == type);
            _invites.Add(invite);
            return new { saved = true, invite_id = invite.Id, party = PartyView(me) };
        }

        private object RespondInvite(ApiRequest request)
        {
            Account me = request.Account;
            string action = request.Str("action").ToLowerInvariant();
            Invite invite = PendingInvites(me).FirstOrDefault(item => item.Id == request.Str("invite_id"));
            if (invite == null)
            {
                throw new ApiError(400, "invite_not_found", "That invite is gone or has expired.");
            }
            if (action != "accept" && action != "decline")
            {
                throw new ApiError(400, "invalid_action", "action must be accept or decline.");
            }
            _invites.Remove(invite);
            if (action == "decline")
            {
                return new { accepted = false, invite_type = invite.Type, room_code = string.Empty, invite_token = string.Empty, party = PartyView(me) };
            }
            if (invite.Type == "room")
            {
                if (!_rooms.TryGetValue(invite.RoomCode, out Room room))
                {
                    throw new ApiError(409, "room_closed", "That room has closed.");
                }
                string token = NewToken(12);
                room.InviteTokens[token] = me.id;
                return new { accepted = true, invite_type = invite.Type, room_code = room.Code, invite_token = token, party = PartyView(me) };
            }
            if (!_parties.TryGetValue(invite.PartyId, out Party party))
            {
                throw new ApiError(409, "party_closed", "That party has broken up.");
            }
            LeavePartyOf(me);
            party.MemberIds.Add(me.id);
            me.PartyId = party.Id;
            return new { accepted = true, invite_type = invite.Type, room_code = string.Empty, invite_token = string.Empty, party = PartyView(me) };
        }

        private void LeavePartyOf(Account account)
        {
            if (account.PartyId == null || !_parties.TryGetValue(account.PartyId, out Party party))
            {
                account.PartyId = null;
                return;
            }
            party.MemberIds.Remove(account.id);
            account.PartyId = null;
            if (party.MemberIds.Count == 0)
            {
                _parties.Remove(party.Id);
            }
            else if (party.LeaderId == account.id)
            {
                party.LeaderId = party.MemberIds[0];
            }
        }

        private object LeaveParty(ApiRequest request)
        {
            Account me = request.Account;
            if (me.PartyId == null)
            {
                throw new ApiError(409, "not_in_party", "You are not in a party.");
            }
            LeavePartyOf(me);
            return new { saved = true };
        }
    }
}
