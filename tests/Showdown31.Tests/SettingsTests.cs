/*
 * Checks the settings screen opened from the menu and from the table gear, its display, volume and
 * chat options, leaving a table from settings, the background music, and the jukebox widget. Tests
 * drive a GameRun by clicks and read its text dump, with OpenRoom as the common path into a room
 * of one's own. Two tests end their first GameRun and start another on the same DataFolder. That
 * restart checks that the volumes and the jukebox scale are kept.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>
    /// The settings screen (display, sound, chat, leaving the table), the music and the jukebox.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>Signs in as a guest and opens a room of one's own, with that many bots.</summary>
        private static string OpenRoom(GameRun run, int bots = 0)
        {
            // The guest sign-in and room creation go through the screens, not through direct
            // calls, so the game holds the host's session.
            run.Do("click PLAY ONLINE");
            run.WaitFor("PLAY AS GUEST");
            run.Do("click PLAY AS GUEST");
            run.WaitFor("SERVER PING");
            run.Do("click Create Room Art");
            for (int i = 0; i < bots; i++)
            {
                // The fourth "+" on the create screen is pressed once per requested bot.
                run.Do("click + #4");
            }
            run.Do("click CREATE");
            // The returned text is the lobby screen, which tests can search for the chat and code
            // rows.
            return run.WaitFor("LOBBY CODE");
        }

        [Fact]
        public void SettingsOpenFromTheMenuAndTheTableGearAndHideTheChat()
        {
            using var run = new GameRun();
            // run.Do returns the text from its last step, here the "show" after the click.
            string menuSettings = run.Do("click SETTINGS", "show");
            Assert.True(ShowdownApp.IsSettingsOpen);
            Assert.Contains("SCREEN MODE", menuSettings);
            // Opened from the menu, the settings have no table to leave, so the leave button is
            // absent.
            Assert.DoesNotContain("[LEAVE TABLE]", menuSettings);
            run.Do("click BACK");
            Assert.False(ShowdownApp.IsSettingsOpen);

            Assert.Contains("[ALL CHAT]", OpenRoom(run));
            // The gear is the table's settings button, and the chat is hidden while settings are
            // open.
            string tableSettings = run.Do("click ⚙", "show");
            Assert.True(ShowdownApp.IsSettingsOpen);
            Assert.DoesNotContain("[ALL CHAT]", tableSettings);
            // The search starts at the settings heading, so a LEAVE TABLE button elsewhere on the
            // table screen does not count.
            Assert.Contains("[LEAVE TABLE]", tableSettings.Substring(tableSettings.IndexOf("SETTINGS", StringComparison.Ordinal)));
            // BACK returns to the table with the chat and the lobby code row again.
            string back = run.Do("click BACK", "show");
            Assert.Contains("[ALL CHAT]", back);
            Assert.Contains("LOBBY CODE", back);
        }

        [Fact]
        public void DisplayChoicesAreSavedAndAppliedToTheScreen()
        {
            using var run = new GameRun();
            // The three numbered arrows step the screen mode, the display and the size, giving
            // windowed mode, display 1 and a 1600 width.
            run.Do("click SETTINGS", "click › #1", "click ‹ #2", "click › #3");
            string chosen = run.Show();
            Assert.Contains("WINDOWED", chosen);
            Assert.Contains("DISPLAY 1 — DISPLAY 1 (1920 × 1080)", chosen);
            Assert.Contains("{Width Input Background: 1600}", chosen);

            // A width below the bounds is raised to 640; a blank height takes the chosen size's.
            run.Do("type WIDTH 100", "type HEIGHT", "click SAVE SETTINGS");
            // The saved mode and size are applied to the engine's screen and written to
            // PlayerPrefs.
            run.WaitFor("Display applied: WINDOWED, 640 × 900.");
            Assert.Equal((640, 900, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
            Assert.Equal((2, 640, 900), (PlayerPrefs.GetInt("showdown_display_mode"), PlayerPrefs.GetInt("showdown_display_width"), PlayerPrefs.GetInt("showdown_display_height")));

            // USE NATIVE fills in the display's own size. SAVE SETTINGS then applies it.
            run.Do("click USE NATIVE");
            Assert.Contains("Native display size selected: 1920 × 1080.", run.Show());
            run.Do("click SAVE SETTINGS");
            run.WaitFor("Display applied: WINDOWED, 1920 × 1080.");
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
        }

        [Fact]
        public void VolumesPersistAndMusicAndEffectsFollowThePlay()
        {
            // The data folder is kept so the second GameRun reads the same saved preferences.
            string folder;
            using (var run = new GameRun())
            {
                folder = run.DataFolder;
                // Both start at 10%; effects stop at 0%.
                run.Do("click SETTINGS", "click MUSIC +", "click MUSIC +", "click EFFECTS −", "click EFFECTS −");
                string volumes = run.Show();
                // The volume rows are trimmed and joined with " | ", so each minus button, value
                // and plus button read as one string. Music goes from 10% to 30% with two "+"
                // clicks.
                Assert.Contains("[MUSIC −] | 30% | [MUSIC +]", string.Join(" | ", volumes.Split('\n').Select(line => line.Trim())));
                Assert.Contains("[EFFECTS −] | 0% | [EFFECTS +]", string.Join(" | ", volumes.Split('\n').Select(line => line.Trim())));
                // Two clicks from 0% leave effects at 20%, which is the level the sound log lines
                // report.
                run.Do("click EFFECTS +", "click EFFECTS +", "click BACK");

                var audio = ShowdownAudioManager.Instance;
                // A library whose menu and table themes are set but whose Music list is empty.
                Resources.Load<ShowdownAudioLibrary>("ShowdownAudioLibrary").Music = new AudioClip[0];
                // LogOf collects the log text written while the actions run, including the "Sound:
                // ..." lines.
                var sounds = GameRun.LogOf(() =>
                {
                    run.Do("hover PLAY ONLINE");
                    OpenRoom(run, 1);
                    // With the Music list empty, the table plays its own theme once the room is
                    // open.
                    Assert.Equal("Table Theme", audio.CurrentTrackName);
                    run.Do("click READY UP");
                    run.WaitFor("[UNREADY]");
                    run.Do("click START");
                    run.WaitFor("ROUND 1");
                    run.Do("click LEAVE TABLE");
                    run.WaitFor("Ranked Art");
                    // The music follows the screen from the next frame.
                    run.Do("wait 0.1");
                });
                // After leaving the table the menu theme plays again.
                Assert.Equal("Menu Theme", audio.CurrentTrackName);
                Assert.True(audio.IsMusicPlaying);
                Assert.Contains("Sound: Hover at 20%", sounds);
                Assert.Contains("Sound: Click at 20%", sounds);
                Assert.Contains("Sound: Deal at 20%", sounds);
            }

            // The restarted game reads the saved volumes: 30% and 20% as fractions.
            using (var restarted = new GameRun(folder))
            {
                restarted.Do("click SETTINGS");
                Assert.Equal((0.3f, 0.2f), (ShowdownAudioManager.Instance.MusicVolume, ShowdownAudioManager.Instance.SfxVolume));
            }
        }

        [Fact]
        public void JukeboxShowsTrackAndStateAndKeepsItsScale()
        {
            string folder;
            using (var run = new GameRun())
            {
                folder = run.DataFolder;
                // ♫ opens the jukebox and ■ stops it, so its play button shows ▶.
                run.Do("click ♫", "click ■");
                Assert.Contains("[▶]", run.Show());
                run.Do("click ▶");
                string playing = run.Show();
                Assert.Contains("[Ⅱ]", playing);
                // While playing, the jukebox shows the pause sign and the name of the current
                // track.
                string first = ShowdownAudioManager.Instance.CurrentTrackName;
                Assert.Contains(first, playing);

                // ▶▶ moves to a different track, which the widget shows at once.
                run.Do("click ▶▶");
                string next = ShowdownAudioManager.Instance.CurrentTrackName;
                Assert.NotEqual(first, next);
                Assert.Contains(next, run.Show());
                run.Do("click Ⅱ");
                Assert.Contains("[▶]", run.Show());
                Assert.False(ShowdownAudioManager.Instance.IsMusicPlaying);

                // Each "+" enlarges the widget. The restarted game must show the same scale,
                // compared to 3 decimal places.
                run.Do("click +", "click +");
            }

            using (var restarted = new GameRun(folder))
            {
                Assert.Equal(1.2f, GameRun.Find<ShowdownJukeboxWidget>().transform.localScale.x, 3);
            }
        }

        [Fact]
        public void ChatSettingsCycleAndShowChatRestoresAHiddenChat()
        {
            using var run = new GameRun();
            OpenRoom(run);
            // × hides the chat, and a CHAT button appears in its place.
            run.Do("click ×");
            Assert.Contains("[CHAT]", run.Show());

            // Each option button steps to its next value: FADE from NEVER to 4 SEC, text size from
            // 16 to 18, and transparency from 14% to 39%.
            run.Do("click ⚙", "click FADE: NEVER", "click TEXT SIZE: 16", "click TRANSPARENCY: 14%");
            string cycled = run.Show();
            Assert.Contains("[FADE: 4 SEC]", cycled);
            Assert.Contains("[TEXT SIZE: 18]", cycled);
            Assert.Contains("[TRANSPARENCY: 39%]", cycled);

            // SHOW CHAT restores the hidden chat, so after BACK the full chat is drawn and the
            // CHAT button is gone.
            run.Do("click SHOW CHAT", "click BACK");
            string table = run.Show();
            Assert.Contains("[ALL CHAT]", table);
            Assert.DoesNotContain("[CHAT]", table);
        }

        [Fact]
        public void LeaveTableFromSettingsLeavesTheRoom()
        {
            using var run = new GameRun();
            OpenRoom(run);
            // LEAVE TABLE in settings closes the settings screen and leaves the room in one step.
            run.Do("click ⚙", "click LEAVE TABLE");
            Assert.False(ShowdownApp.IsSettingsOpen);
            run.WaitFor("SERVER PING");
            // The server ping line marks the browser, and the panel no longer holds a room.
            Assert.False(GameRun.Find<ShowdownOnlinePanel>().HasActiveRoom);
        }
    }
}
