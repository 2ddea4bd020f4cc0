/*
 * Drives the game end to end through a GameRun harness: each test starts a run, sends text
 * commands such as clicks and drags, then checks the returned text or component state. The tests
 * cover menu navigation and quitting, a dragged widget keeping its position across a restart on
 * the same data folder, and the three faces of a card view.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Showdown31.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainMenuComesUpAndPlayOnlineReachesTheSignedOutScreen()
        {
            using var run = new GameRun();
            string menu = run.Show();
            Assert.Contains("[PLAY ONLINE]", menu);
            Assert.Contains("[SETTINGS]", menu);
            Assert.Contains("[QUIT]", menu);

            run.Do("click PLAY ONLINE");
            string online = run.WaitFor("SERVER READY");
            Assert.Contains("[PLAY AS GUEST]", online);

            run.Do("click BACK", "click SETTINGS");
            Assert.True(ShowdownApp.IsSettingsOpen);
            run.Do("click BACK");
            Assert.False(ShowdownApp.IsSettingsOpen);
            run.Do("click QUIT");
            Assert.True(run.Player.Ended);
        }

        [Fact]
        public void DraggedWidgetMovesAndComesBackAfterARestart()
        {
            string folder;
            Vector2 moved;
            using (var run = new GameRun())
            {
                // The folder is kept so the restarted run below reads the same saved data.
                folder = run.DataFolder;
                var target = GameRun.Find<ShowdownJukeboxWidget>().GetComponent<RectTransform>();
                Vector2 before = target.anchoredPosition;
                run.Do("drag ♫ 40 -25");
                moved = target.anchoredPosition;
                // The drag offset adds to the anchored position, so (10, 10) becomes (50, -15).
                Assert.Equal(before + new Vector2(40f, -25f), moved);
            }

            // Starting from the first run's folder means the widget should reappear where it was
            // dropped.
            using (var restarted = new GameRun(folder))
            {
                var jukebox = GameRun.Find<ShowdownJukeboxWidget>().GetComponent<RectTransform>();
                Assert.Equal(moved, jukebox.anchoredPosition);
            }
        }

        [Fact]
        public void CardViewShowsTheCardItsBackOrNothing()
        {
            using var run = new GameRun();
            var parent = new GameObject("Table", typeof(RectTransform));
            var view = CardView.Create(parent.transform, new Vector2(90f, 130f));
            OnlineCardCodec.TryParse("QH", out Card queen);

            view.ShowCard(queen);
            Assert.Equal("Q ♥ ♥", Visible(view));
            view.ShowBack();
            Assert.Equal("31\nSHOWDOWN", Visible(view));
            view.ShowEmpty();
            Assert.Equal("EMPTY", Visible(view));
        }

        private static string Visible(CardView view)
        {
            // GetComponentsInChildren skips inactive objects by default, so only the visible
            // face's labels are joined.
            return string.Join(" ", view.gameObject.GetComponentsInChildren<Text>().Select(text => text.text));
        }
    }
}
