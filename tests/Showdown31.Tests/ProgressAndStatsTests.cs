/*
 * Checks card back unlock rules, the stored card back choice, local stats saving and the ranked
 * device identity against real PlayerPrefs storage. PrefsFolder points
 * Application.persistentDataPath at a fresh temporary folder and deletes it on disposal. xUnit
 * builds it once for the class and hands it to each test's constructor, which points the path at
 * it again before the test body runs. The tests write shared static state, so they sit in the
 * "Engine" collection, which xUnit does not run in parallel with itself.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Showdown31;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>
    /// Points PlayerPrefs at a folder of the test's own, so runs and tests never share it.
    /// </summary>
    public sealed class PrefsFolder : IDisposable
    {
        public PrefsFolder()
        {
            // A new Guid in "N" form makes the folder name unique per fixture, so leftovers from
            // an earlier run are never read back.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "showdown31-tests-" + Guid.NewGuid().ToString("N"));
            Application.persistentDataPath = Path;
        }

        public string Path { get; }

        public void Dispose()
        {
            // The guard is needed because nothing may have been written, in which case the folder
            // was never created; the recursive delete removes any saved prefs files.
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }

    [Collection("Engine")]
    public class ProgressAndStatsTests : IClassFixture<PrefsFolder>
    {
        public ProgressAndStatsTests(PrefsFolder folder)
        {
            // The fixture is built once, but another class may have moved the path since, so each
            // test sets it again before it reads or writes prefs.
            Application.persistentDataPath = folder.Path;
        }

        [Fact]
        public void CardBackChallengesFollowTheirStats()
        {
            var stats = new LocalStatsData { MatchesWon = 12, Knocks = 4 };
            var cobra = new CardBackReference { Key = "cobras_reign", DisplayName = "Cobra's Reign" };
            Assert.True(CardBackProgression.IsUnlocked(cobra, 5, stats));
            // Progress is capped at the target: 12 wins against a target of 10 shows 10/10, not
            // 12/10.
            Assert.Equal("Win 10 matches  •  10/10", CardBackProgression.ChallengeText(cobra, 5, stats));

            // Unnamed index 7 counts knocks towards max(3, 7).
            CardBackProgression.GetProgress(7, stats, out int current, out int target);
            Assert.Equal((4, 7), (current, target));
            Assert.False(CardBackProgression.IsUnlocked(7, stats));
            Assert.Equal("Knock 7 times  •  4/7", CardBackProgression.ChallengeText(7, stats));

            // Index 0 and 1 are the defaults, unlocked with no stats at all.
            Assert.True(CardBackProgression.IsUnlocked(1, null));
            // A null reference and null stats must not throw; index 0 is reported as unlocked from
            // its index alone.
            Assert.Equal("Default card back  •  Unlocked", CardBackProgression.ChallengeText(null, 0, null));
        }

        [Fact]
        public void SelectedCardBackIsStoredAndBlankFallsBackToLight()
        {
            CardBackProgression.SelectedKey = "venom_sigil";
            Assert.Equal("venom_sigil", CardBackProgression.SelectedKey);
            // A whitespace-only key counts as blank, so reading it back gives "back_light" instead
            // of " ".
            CardBackProgression.SelectedKey = " ";
            Assert.Equal("back_light", CardBackProgression.SelectedKey);
        }

        [Fact]
        public void LocalStatsRoundTripAndBlankTextGivesZeroes()
        {
            LocalStats.Save(new LocalStatsData { MatchesPlayed = 3, PerfectThirtyOnes = 1, HighestScore = 31 });
            var loaded = LocalStats.Load();
            Assert.Equal((3, 1, 31), (loaded.MatchesPlayed, loaded.PerfectThirtyOnes, loaded.HighestScore));

            // Writing whitespace straight under the stats key shows that Load treats blank stored
            // text as all zeroes rather than failing to parse it.
            PlayerPrefs.SetString("Showdown31.LocalStats", "  ");
            Assert.Equal(0, LocalStats.Load().MatchesPlayed);
            LocalStats.Reset();
            Assert.Equal(0, LocalStats.Load().HighestScore);
        }

        [Fact]
        public void RankedIdentityIsAStableDeviceHashAndAProcessInstance()
        {
            string hash = ShowdownRankedIdentity.DeviceHash;
            // The device hash is 64 lowercase hex characters, and reading it twice gives the same
            // value.
            Assert.Matches(new Regex("^[0-9a-f]{64}$"), hash);
            Assert.Equal(hash, ShowdownRankedIdentity.DeviceHash);
            Assert.Matches(new Regex("^[0-9a-f]{32}$"), ShowdownRankedIdentity.InstanceId);
            Assert.Equal(ShowdownRankedIdentity.InstanceId, ShowdownRankedIdentity.InstanceId);
        }
    }
}
