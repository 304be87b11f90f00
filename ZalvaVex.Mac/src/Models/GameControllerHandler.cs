/*
 * Turns a game controller's extended gamepad into remote-control commands by polling. The
 * constructor keeps the controller and its ExtendedGamepad profile, then starts a
 * System.Threading.Timer that calls PollController every 20 ms. Each poll reads one snapshot and
 * raises CommandChanged once for each button or combination that has just become pressed.
 * PressedButtons remembers held commands so a held input does not repeat, and releasing the input
 * forgets it. Releasing a trigger also raises NoContext. If the gamepad profile disappears,
 * ControllerDisconnected is raised and polling stops; the finalizer stops the timer as well.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Foundation;
using GameController;
using static ZalvaVex.Mac.NLogger;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Interfaces;
using ZalvaVex.Core.Remotes;

namespace ZalvaVex.Mac.Models
{

    public class GameControllerHandler : IVictoryRemoteControl
	{
        #region Private Variables
        /// <summary>
        /// The live controller is read on each poll only to detect that its gamepad profile has
        /// gone.
        /// </summary>
        private GCController ConnectedController;
        /// <summary>
        /// Captured once in the constructor; every snapshot is taken from this profile.
        /// </summary>
        private GCExtendedGamepad profile;
        /// <summary>
        /// Null once StopTimer has run.
        /// </summary>
        private Timer PollTimer;
        /// <summary>
        /// Commands whose input is currently held. An entry means its command has already been
        /// raised for this press, so it is not raised again until the input is released and the
        /// entry removed.
        /// </summary>
        private List<RemoteCommands> PressedButtons = new List<RemoteCommands>();
        #endregion

        #region Computed Properties
        public VideoPlayerState PlayerStateBeforeButtonPress { get; private set; }
        public RemoteType RemoteControlType { get; } = RemoteType.Xbox;
        public bool IsConnected { get; } = true;
        #endregion

        #region Events
        public event EventHandler<CommandChangedEventArgs> CommandChanged;
        public event EventHandler<EventArgs> ControllerDisconnected;
        #endregion

        #region Constructors
        /// <summary>
        /// Polling starts immediately, so the first poll can run before the constructor returns.
        /// </summary>
        public GameControllerHandler (GCController gameController)
		{
            ConnectedController = gameController;
            profile = ConnectedController.ExtendedGamepad;
            StartTimer();
		}

        /// <summary>
        /// Stops polling if the timer is still running when the handler is collected. StopTimer
        /// does nothing when the timer is already gone.
        /// </summary>
        ~GameControllerHandler()
        {
            StopTimer();
        }
        #endregion

        #region Controller Polling
        /// <summary>
        /// Matches the TimerCallback shape; state is unused because StartTimer passes null.
        /// </summary>
        public void PollController (Object state)
		{
            try
            {
                // A null ExtendedGamepad is treated as disconnection. Listeners are told, the
                // timer is stopped, and the poll ends before any snapshot is read.
                if(ConnectedController.ExtendedGamepad == null) {
                    ControllerDisconnected?.Invoke(this, new EventArgs());
                    StopTimer();
                    return;
                }
                // One snapshot per poll, so every check below sees the same button state.
                GCExtendedGamepadSnapshot snapshot = profile.SaveSnapshot();
                // Ends a trigger step. When the right trigger drops below 0.5 while either forward
                // step is held, NoContext is raised and both forward entries are cleared. Only
                // values strictly below 0.5 count as released here, and only values strictly above
                // 0.5 count as pressed further down.
                if (PressedButtons.Contains(RemoteCommands.MoveForwardTwelve) || PressedButtons.Contains(RemoteCommands.MoveForwardOne)) {
                    if (snapshot.RightTrigger.Value < 0.5)
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.NoContext));
                        if (PressedButtons.Contains(RemoteCommands.MoveForwardTwelve)) { PressedButtons.Remove(RemoteCommands.MoveForwardTwelve); }
                        if (PressedButtons.Contains(RemoteCommands.MoveForwardOne)) { PressedButtons.Remove(RemoteCommands.MoveForwardOne); }
                    }
                }
                if (PressedButtons.Contains(RemoteCommands.MoveBackwardsTwelve) || PressedButtons.Contains(RemoteCommands.MoveBackwardsOne))
                {
                    if (snapshot.LeftTrigger.Value < 0.5)
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.NoContext));
                        if (PressedButtons.Contains(RemoteCommands.MoveBackwardsTwelve)) { PressedButtons.Remove(RemoteCommands.MoveBackwardsTwelve); }
                        if (PressedButtons.Contains(RemoteCommands.MoveBackwardsOne)) { PressedButtons.Remove(RemoteCommands.MoveBackwardsOne); }
                    }
                }
                // Every block below follows one pattern. When its condition holds and the command
                // is not recorded, the command is raised and recorded; when the condition fails,
                // the entry is dropped so the next press raises it again. Holding Down for one
                // second therefore raises MoveBackwards once, not about fifty times.
                if (snapshot.DPad.Down.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.MoveBackwards)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.MoveBackwards));
						PressedButtons.Add(RemoteCommands.MoveBackwards);
					}
				}
				else {
					if (PressedButtons.Contains(RemoteCommands.MoveBackwards)) { PressedButtons.Remove(RemoteCommands.MoveBackwards); }
				}
				if (snapshot.DPad.Up.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.MoveForwards)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.MoveForwards));
                        PressedButtons.Add(RemoteCommands.MoveForwards);
					}
				}
				else {
					if (PressedButtons.Contains(RemoteCommands.MoveForwards)) { PressedButtons.Remove(RemoteCommands.MoveForwards); }
                }
                // X works as a modifier on the DPad: Right with X gives NextGotoPoint, and Right
                // alone gives NextKeyframe. Holding Right and then pressing X raises NextGotoPoint
                // and clears NextKeyframe. Letting go of X then raises NextKeyframe again.
                if(snapshot.DPad.Right.IsPressed && snapshot.ButtonX.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.NextGotoPoint))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.NextGotoPoint));
                        PressedButtons.Add(RemoteCommands.NextGotoPoint);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.NextGotoPoint)) { PressedButtons.Remove(RemoteCommands.NextGotoPoint); }
                }
                if(snapshot.DPad.Right.IsPressed && !snapshot.ButtonX.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.NextKeyframe))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.NextKeyframe));
                        PressedButtons.Add(RemoteCommands.NextKeyframe);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.NextKeyframe)) { PressedButtons.Remove(RemoteCommands.NextKeyframe); }
                }
                // Left uses the same X modifier, choosing between PreviousGotoPoint and
                // PreviousKeyframe.
                if (snapshot.DPad.Left.IsPressed && snapshot.ButtonX.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.PreviousGotoPoint))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.PreviousGotoPoint));
                        PressedButtons.Add(RemoteCommands.PreviousGotoPoint);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.PreviousGotoPoint)) { PressedButtons.Remove(RemoteCommands.PreviousGotoPoint); }
                }
                if(snapshot.DPad.Left.IsPressed && !snapshot.ButtonX.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.PreviousKeyframe))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.PreviousKeyframe));
                        PressedButtons.Add(RemoteCommands.PreviousKeyframe);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.PreviousKeyframe)) { PressedButtons.Remove(RemoteCommands.PreviousKeyframe); }
                }
                // The right trigger above 0.5 steps forward: with X it gives MoveForwardOne, alone
                // it gives MoveForwardTwelve. Toggling X while the trigger stays down swaps
                // between the two and raises the new one with no NoContext in between, because the
                // trigger never fell below 0.5.
                if (snapshot.ButtonX.IsPressed && snapshot.RightTrigger.Value > 0.5)
                {
                    if (!PressedButtons.Contains(RemoteCommands.MoveForwardOne))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.MoveForwardOne));
                        PressedButtons.Add(RemoteCommands.MoveForwardOne);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.MoveForwardOne)) { PressedButtons.Remove(RemoteCommands.MoveForwardOne); }
                }
                if (snapshot.RightTrigger.Value > 0.5 && !snapshot.ButtonX.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.MoveForwardTwelve)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.MoveForwardTwelve));
						PressedButtons.Add(RemoteCommands.MoveForwardTwelve);
					}
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.MoveForwardTwelve))
                    {
                        PressedButtons.Remove(RemoteCommands.MoveForwardTwelve);
                    }
                }
                // The left trigger mirrors this with MoveBackwardsOne and MoveBackwardsTwelve.
                if (snapshot.ButtonX.IsPressed && snapshot.LeftTrigger.Value > 0.5)
                {
                    if (!PressedButtons.Contains(RemoteCommands.MoveBackwardsOne))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.MoveBackwardsOne));
                        PressedButtons.Add(RemoteCommands.MoveBackwardsOne);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.MoveBackwardsOne)) { PressedButtons.Remove(RemoteCommands.MoveBackwardsOne); }
                }
                if (snapshot.LeftTrigger.Value > 0.5 && !snapshot.ButtonX.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.MoveBackwardsTwelve)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.MoveBackwardsTwelve));
						PressedButtons.Add(RemoteCommands.MoveBackwardsTwelve);
					}
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.MoveBackwardsTwelve))
                    {
                        PressedButtons.Remove(RemoteCommands.MoveBackwardsTwelve);
                    }
                }
                if (snapshot.ButtonA.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.PlayPause)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.PlayPause));
						PressedButtons.Add(RemoteCommands.PlayPause);
					}
				}
				else {
					if (PressedButtons.Contains(RemoteCommands.PlayPause)) { PressedButtons.Remove(RemoteCommands.PlayPause); }
                }
                // Y combines with the shoulders: Y with the left shoulder gives DecreaseAngle30, Y
                // with the right gives IncreaseAngle30, and Y alone gives ToggleAngle. With Y and
                // both shoulders down, Decrease and Increase are both raised in the same poll.
                // Pressing Y before a shoulder raises ToggleAngle first.
                if (snapshot.ButtonY.IsPressed && snapshot.LeftShoulder.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.DecreaseAngle30))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.DecreaseAngle30));
                        PressedButtons.Add(RemoteCommands.DecreaseAngle30);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.DecreaseAngle30))
                    {
                        PressedButtons.Remove(RemoteCommands.DecreaseAngle30);
                    }
                }
                if (snapshot.ButtonY.IsPressed && snapshot.RightShoulder.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.IncreaseAngle30))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.IncreaseAngle30));
                        PressedButtons.Add(RemoteCommands.IncreaseAngle30);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.IncreaseAngle30))
                    {
                        PressedButtons.Remove(RemoteCommands.IncreaseAngle30);
                    }
                }
                if (snapshot.ButtonY.IsPressed && !snapshot.RightShoulder.IsPressed && !snapshot.LeftShoulder.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.ToggleAngle))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.ToggleAngle));
                        PressedButtons.Add(RemoteCommands.ToggleAngle);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.ToggleAngle))
                    {
                        PressedButtons.Remove(RemoteCommands.ToggleAngle);
                    }
                }
                if (snapshot.ButtonB.IsPressed) {
					if (!PressedButtons.Contains(RemoteCommands.GotoMarker)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.GotoMarker));
						PressedButtons.Add(RemoteCommands.GotoMarker);
					}
				}
				else {
					if (PressedButtons.Contains(RemoteCommands.GotoMarker)) { PressedButtons.Remove(RemoteCommands.GotoMarker); }
                }
				// A shoulder without Y moves between markers. Pressing a shoulder first and Y
				// afterwards raises the marker command before the angle command.
				if (snapshot.LeftShoulder.IsPressed && !snapshot.ButtonY.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.PreviousMarker)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.PreviousMarker));
						PressedButtons.Add(RemoteCommands.PreviousMarker);
					}
				}
				else {
					if (PressedButtons.Contains(RemoteCommands.PreviousMarker)) { PressedButtons.Remove(RemoteCommands.PreviousMarker); }
                }
				if (snapshot.RightShoulder.IsPressed && !snapshot.ButtonY.IsPressed)
				{
					if (!PressedButtons.Contains(RemoteCommands.NextMarker)) {
						CommandChanged?.Invoke (this, new CommandChangedEventArgs (RemoteCommands.NextMarker));
						PressedButtons.Add(RemoteCommands.NextMarker);
					}
				}
				else {
					if (PressedButtons.Contains(RemoteCommands.NextMarker)) { PressedButtons.Remove(RemoteCommands.NextMarker); }
                }
                // Fires only while both thumbstick buttons are down in the same snapshot.
                if (snapshot.RightThumbstickButton.IsPressed && snapshot.LeftThumbstickButton.IsPressed)
                {
                    if (!PressedButtons.Contains(RemoteCommands.JoystickCalibration))
                    {
                        CommandChanged?.Invoke(this, new CommandChangedEventArgs(RemoteCommands.JoystickCalibration));
                        PressedButtons.Add(RemoteCommands.JoystickCalibration);
                    }
                }
                else
                {
                    if (PressedButtons.Contains(RemoteCommands.JoystickCalibration))
                    {
                        PressedButtons.Remove(RemoteCommands.JoystickCalibration);
                    }
                }
            }
            catch(Exception e)
            {
                // The error is logged and not rethrown, so a failure in a poll or in a
                // CommandChanged handler stays off the timer thread. The next tick polls again.
                Logger.Error(e);
            }
		}

		public void StartTimer ()
		{
			// A due time of 0 and a period of 20 ms mean the first poll runs at once and the rest
			// run about 50 times a second.
			PollTimer = new Timer (PollController, null, 0, 20);
		}

		public void StopTimer ()
		{
			// The field is cleared after disposal, so a second call finds null and does nothing.
			if (PollTimer != null) {
				PollTimer.Dispose();
				PollTimer = null;
			}
		}
        #endregion
    }
}
