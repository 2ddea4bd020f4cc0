/*
 * Keeps a LocalStatsData record of match counters as JSON under one PlayerPrefs key. Load returns
 * a zeroed record when the key is missing, blank or parses to null. Save overwrites the stored
 * record and flushes it, and Reset deletes the key so the next Load starts from zero.
 */
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// JsonUtility needs this attribute to serialize the public fields.
    /// </summary>
    [System.Serializable]
    public sealed class LocalStatsData
    {
        public int MatchesPlayed;
        public int MatchesWon;
        public int RoundsPlayed;
        public int PerfectThirtyOnes;
        public int Knocks;
        public int SuccessfulKnocks;
        public int TimesOnHonor;
        public int HighestScore;
    }

    public static class LocalStats
    {
        private const string Key = "Showdown31.LocalStats";

        public static LocalStatsData Load()
        {
            string json = PlayerPrefs.GetString(Key, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new LocalStatsData();
            }

            return JsonUtility.FromJson<LocalStatsData>(json) ?? new LocalStatsData();
        }

        public static void Save(LocalStatsData data)
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(data));
            PlayerPrefs.Save();
        }

        public static void Reset()
        {
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
        }
    }
}
