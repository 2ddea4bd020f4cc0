/*
 * Plain serializable data classes for the ranked service: request bodies, profile and match-result
 * records, and envelopes that pair an ok flag with a data payload and an AccountApiErrorBody. The
 * fields are public and named in lowercase with underscores so Unity's serializer can match them
 * by name, and the classes hold no logic.
 */
using System;

namespace Showdown31
{
    /// <summary>
    /// Snapshot of one player's ranked standing: rank identity and label, placement progress,
    /// targets toward the next rank, and lifetime ranked counters.
    /// </summary>
    [Serializable]
    public sealed class RankedProfile
    {
        public string username;
        public int irp;
        public int rank_points;
        public string rank_name;
        public int division;
        /// <summary>
        /// ShowdownRankedArt.Rank loads Ranked/Ranks/ followed by this key, and a null or blank key
        /// shows the Unranked art.
        /// </summary>
        public string rank_key;
        public string rank_label;
        public int placement_matches;
        public int placement_matches_required;
        public int placements_remaining;
        public bool promotion_ready;
        public int champion_position;
        public int champion_size;
        public int rank_floor_irp;
        public int next_rank_irp;
        public int irp_to_next_rank;
        public string next_rank_label;
        public int ranked_matches;
        public int ranked_wins;
        public int ranked_top_three;
        public int ranked_round_wins;
        public int ranked_thirties;
        public int ranked_perfect_31s;
        public int ranked_lives_inflicted;
        public int ranked_lives_lost;
        public int ranked_eliminations;
        public int ranked_early_knocks;
        public int ranked_afk_turns;
        public int win_streak;
        public int best_win_streak;
    }

    /// <summary>
    /// Search result holding the matched and searching flags, queue figures, the caller's profile
    /// and a room state.
    /// </summary>
    [Serializable]
    public sealed class RankedSearchData
    {
        public bool matched;
        public bool searching;
        public string mode;
        public int wait_seconds;
        public int skill_window;
        public int queue_players;
        public RankedProfile profile;
        public OnlineRoomState room;
    }

    /// <summary>
    /// The three envelope classes share this ok, data and error shape and differ only in the
    /// payload type.
    /// </summary>
    [Serializable]
    public sealed class RankedProfileEnvelope
    {
        public bool ok;
        public RankedProfile data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class RankedSearchEnvelope
    {
        public bool ok;
        public RankedSearchData data;
        public AccountApiErrorBody error;
    }

    /// <summary>
    /// Minimal payload that carries only a cancelled flag.
    /// </summary>
    [Serializable]
    public sealed class RankedSimpleData
    {
        public bool cancelled;
    }

    [Serializable]
    public sealed class RankedSimpleEnvelope
    {
        public bool ok;
        public RankedSimpleData data;
        public AccountApiErrorBody error;
    }

    /// <summary>
    /// device_hash and instance_id take the form of the strings ShowdownRankedIdentity produces, 64
    /// and 32 lowercase hex characters, while mode, party_id and card_back_key are free-form
    /// strings.
    /// </summary>
    [Serializable]
    public sealed class RankedSearchRequest
    {
        public string mode;
        public string party_id;
        public string device_hash;
        public string instance_id;
        public string card_back_key;
    }

    /// <summary>
    /// Carries the same two identity fields as a search request, without the match options.
    /// </summary>
    [Serializable]
    public sealed class RankedStatusRequest
    {
        public string device_hash;
        public string instance_id;
    }

    [Serializable]
    public sealed class RankedVoteRequest
    {
        public string code;
        public bool vote;
    }

    /// <summary>
    /// Outcome of one ranked match for one player: seat and placement out of player_count, before
    /// and after pairs for rating, irp, rank stage, key, label and promotion readiness, counters
    /// for the match, and a set of integer *_points components.
    /// </summary>
    [Serializable]
    public sealed class RankedMatchResult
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
        public int strength_points;
        public int variance_points;
        public int underperformance_points;
    }
}
