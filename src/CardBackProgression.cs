/*
 * Decides which card backs are unlocked from local player stats, builds the matching challenge
 * text, and persists the selected card back in PlayerPrefs. GetProgress is the single source of
 * each challenge's counter and target. It matches a normalised identity, made from the key plus
 * the display name, against known names in a fixed order, with the first match winning. Any other
 * back falls into a five-way cycle chosen by its index. ChallengeText repeats the same branch
 * order to write the label, so the two must be kept in step. The index-only overloads pass no card
 * back, so there only the index decides.
 */
using UnityEngine;

namespace Showdown31
{
    public static class CardBackProgression
    {
        private const string SelectedKeyPref = "Showdown31.CardBack.Selected";

        public static string SelectedKey
        {
            // Falls back to "back_light" when nothing has been stored yet. The setter also stores
            // that value for null or blank input and saves immediately.
            get { return PlayerPrefs.GetString(SelectedKeyPref, "back_light"); }
            set { PlayerPrefs.SetString(SelectedKeyPref, string.IsNullOrWhiteSpace(value) ? "back_light" : value); PlayerPrefs.Save(); }
        }
        public static bool IsUnlocked(CardBackReference cardBack, int index, LocalStatsData stats)
        {
            GetProgress(cardBack, index, stats, out int current, out int target);
            return target <= 0 || current >= target;
        }
        public static void GetProgress(CardBackReference cardBack, int index, LocalStatsData stats, out int current, out int target)
        {
            if (stats == null) stats = new LocalStatsData();
            // For example, key "hbm_back_1" with name "Havoc Classic" becomes
            // "hbmback1havocclassic", which any of the contains checks below can match.
            string identity = Normalise((cardBack?.Key ?? string.Empty) + " " + (cardBack?.DisplayName ?? string.Empty));
            // Any index of 1 or less, including negatives, counts as a default back that is always
            // unlocked, whatever its name.
            if (IsDefault(identity, index)) { current = 1; target = 1; return; }
            if (identity.Contains("hbmback1") || identity.Contains("havocclassic")) { current = Mathf.Max(0, stats.MatchesPlayed); target = 3; return; }
            if (identity.Contains("hbmback2") || identity.Contains("venomsigil")) { current = Mathf.Max(0, stats.MatchesWon); target = 1; return; }
            if (identity.Contains("cobrasreign")) { current = Mathf.Max(0, stats.MatchesWon); target = 10; return; }
            if (identity.Contains("silversigil")) { current = Mathf.Max(0, stats.HighestScore); target = 25; return; }
            if (identity.Contains("emeraldabyss")) { current = Mathf.Max(0, stats.PerfectThirtyOnes); target = 1; return; }
            if (identity.Contains("emeraldedge")) { current = Mathf.Max(0, stats.SuccessfulKnocks); target = 3; return; }
            if (identity.Contains("gildeddominion")) { current = Mathf.Max(0, stats.MatchesWon); target = 5; return; }
            if (identity.Contains("shadowfang")) { current = Mathf.Max(0, stats.TimesOnHonor); target = 3; return; }
            // Only indices of 2 or more reach here. Example: index 7 → 7 % 5 = 2 → Knocks with
            // target max(3, 7) = 7. Index 10 → 0 → rounds played with target max(5, 20) = 20.
            switch (Mathf.Abs(index) % 5)
            {
                case 0: current = Mathf.Max(0, stats.RoundsPlayed); target = Mathf.Max(5, index * 2); return;
                case 1: current = Mathf.Max(0, stats.MatchesPlayed); target = Mathf.Max(5, index + 2); return;
                case 2: current = Mathf.Max(0, stats.Knocks); target = Mathf.Max(3, index); return;
                case 3: current = Mathf.Max(0, stats.SuccessfulKnocks); target = Mathf.Max(2, index - 1); return;
                default: current = Mathf.Max(0, stats.MatchesWon); target = Mathf.Max(2, index / 2); return;
            }
        }
        public static string ChallengeText(CardBackReference cardBack, int index, LocalStatsData stats)
        {
            GetProgress(cardBack, index, stats, out int current, out int target);
            string identity = Normalise((cardBack?.Key ?? string.Empty) + " " + (cardBack?.DisplayName ?? string.Empty));
            // Current is capped at the target in the label, so 5 wins against a target of 1 shows
            // "1/1".
            string progress = Mathf.Min(current, target) + "/" + target;
            if (IsDefault(identity, index)) return "Default card back  •  Unlocked";
            if (identity.Contains("hbmback1") || identity.Contains("havocclassic")) return "Play 3 matches  •  " + progress;
            if (identity.Contains("hbmback2") || identity.Contains("venomsigil")) return "Win a match  •  " + progress;
            if (identity.Contains("cobrasreign")) return "Win 10 matches  •  " + progress;
            if (identity.Contains("silversigil")) return "Reach a hand value of 25  •  " + progress;
            if (identity.Contains("emeraldabyss")) return "Make a Perfect 31  •  " + progress;
            if (identity.Contains("emeraldedge")) return "Complete 3 successful knocks  •  " + progress;
            if (identity.Contains("gildeddominion")) return "Win 5 matches  •  " + progress;
            if (identity.Contains("shadowfang")) return "Reach Your Honor 3 times  •  " + progress;
            switch (Mathf.Abs(index) % 5)
            {
                case 0: return "Play " + target + " rounds  •  " + progress;
                case 1: return "Play " + target + " matches  •  " + progress;
                case 2: return "Knock " + target + " times  •  " + progress;
                case 3: return "Complete " + target + " successful knocks  •  " + progress;
                default: return "Win " + target + " matches  •  " + progress;
            }
        }
        public static string SafeDisplayName(string value, int index)
        {
            // An empty name falls back by index: 0 → "Light", 1 → "Dark", 2 → "Custom Card Back
            // 1".
            if (!string.IsNullOrWhiteSpace(value)) return CleanDisplayName(value);
            if (index == 0) return "Light";
            if (index == 1) return "Dark";
            return "Custom Card Back " + (index - 1);
        }

        public static bool IsUnlocked(int index, LocalStatsData stats)
        {
            return IsUnlocked(null, index, stats);
        }

        public static void GetProgress(int index, LocalStatsData stats, out int current, out int target)
        {
            GetProgress(null, index, stats, out current, out target);
        }

        public static string ChallengeText(int index, LocalStatsData stats)
        {
            return ChallengeText(null, index, stats);
        }

        private static bool IsDefault(string identity, int index)
        {
            // "light" and "dark" must match the whole normalised identity. The other two names
            // only need to appear somewhere in it.
            return index <= 1 ||
                identity.Contains("backlight") ||
                identity.Contains("backdark") ||
                identity == "light" ||
                identity == "dark";
        }

        /// <summary>
        /// Removes any number of trailing " Card" suffixes in any letter case, collapses " - - "
        /// into " - ", then trims spaces, dashes and underscores from both ends. Example: "Emerald
        /// Edge Card card" → "Emerald Edge".
        /// </summary>
        private static string CleanDisplayName(string value)
        {
            string text = value.Trim();
            while (text.EndsWith(" Card", System.StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 5).Trim();
            return text.Replace(" - - ", " - ").Trim(new[] { ' ', '-', '_' });
        }

        private static string Normalise(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // The output can never be longer than the input, so a buffer of the input's length is
            // enough.
            char[] buffer = new char[value.Length];
            int length = 0;
            foreach (char c in value) if (char.IsLetterOrDigit(c)) buffer[length++] = char.ToLowerInvariant(c);
            return new string(buffer, 0, length);
        }
    }
}
