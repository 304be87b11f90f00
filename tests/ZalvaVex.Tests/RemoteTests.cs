/*
 * Connects a virtual game controller to a window holding two plays and checks that its buttons
 * move between views and plays, step, change speed and scrub the player. Each play has a 1-second
 * first view and a second view from 2 to 3 s of the clip, so play 0's views sit at 0 and 1 s of
 * the composition. Press holds a button until the window reaches the expected state, then releases
 * it. Disconnecting in finally releases the controller even when an assertion fails, and the
 * window then drops its remote.
 */
using GameController;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Tests
{
    public class RemoteTests
    {
        [Fact]
        public async Task GameControllerButtonsDriveThePlayer()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "game.mp4", 3, silent: true);
            var plays = new[] { 0.0, 1.0 }.Select(start => TempoFunctions.CreateNewEvent(start, clip)).ToList();
            plays.ForEach(p => { p.Views[0].OutPoint = p.Views[0].InPoint + 1; p.Views.Add(new TempoMediaObject(clip) { InPoint = 2, OutPoint = 3 }); });
            TempoFunctions.SavePlaylist(TempoFunctions.RenameAndRenumberPlays(plays));
            var vc = MainWindow.Open(folder);
            await vc.OpenPlaylist(new[] { clip });
            var controller = new GCController();
            var pad = controller.ExtendedGamepad;
            var player = vc.VideoPlayer.Player;
            void Press(GCControllerButtonInput button, Func<bool> until)
            {
                button.IsPressed = true;
                MainWindow.RunUntil(until);
                button.IsPressed = false;
                Thread.Sleep(400); // the handler polls every 20 ms, later when the machine is busy: let it see the release
            }
            try
            {
                GCController.Connect(controller);
                Assert.NotNull(vc.Remote);

                Press(pad.ButtonA, () => player.Rate == 1);
                // RightShoulder moves to the next view, at 1 s, and ButtonY returns to the view at
                // 0. Two more RightShoulder presses reach the second view again and then the next
                // play.
                Press(pad.RightShoulder, () => vc.TimeRangePlayDictionary[vc.CurrentMediaObjectId].Start.Seconds == 1);
                Press(pad.ButtonY, () => vc.TimeRangePlayDictionary[vc.CurrentMediaObjectId].Start.Seconds == 0);
                Press(pad.RightShoulder, () => (int)vc.PlaylistTableView.SelectedRow == 0 && vc.TimeRangePlayDictionary[vc.CurrentMediaObjectId].Start.Seconds == 1);
                Press(pad.RightShoulder, () => (int)vc.PlaylistTableView.SelectedRow == 1);
                var time = player.CurrentTime.Seconds;
                Press(pad.RightTrigger, () => player.Rate == 0 && player.CurrentTime.Seconds > time);
                // Holding RightTrigger pauses and steps forward, and the player ends 12/30 = 0.4 s
                // past where it was.
                Assert.Equal(time + 12 / 30.0, player.CurrentTime.Seconds, 3);
                MainWindow.RunUntil(() => player.Rate == 1);
                Press(pad.DPad.Up, () => player.Rate == 2);
                pad.ButtonX.IsPressed = true;
                // LeftTrigger, with ButtonX held, moves the player back before the stepped-to
                // time.
                Press(pad.LeftTrigger, () => player.CurrentTime.Seconds < time + 12 / 30.0);
                pad.ButtonX.IsPressed = false;
            }
            finally
            {
                GCController.Disconnect(controller);
            }
            MainWindow.RunUntil(() => vc.Remote == null);
        }
    }
}
