/*
 * Describes a polled remote controller whose PollController(object) matches the TimerCallback
 * signature, with StartTimer and StopTimer bounding polling and CommandChanged reporting input.
 */
using System;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Remotes;

namespace ZalvaVex.Core.Interfaces
{
    public interface IVictoryRemoteControl
    {
        public RemoteType RemoteControlType { get; }

        public bool IsConnected { get; }

        public VideoPlayerState PlayerStateBeforeButtonPress { get; }

        public void PollController(object state);

        public void StartTimer();

        public void StopTimer();

        public event EventHandler<CommandChangedEventArgs> CommandChanged;
    }
}
