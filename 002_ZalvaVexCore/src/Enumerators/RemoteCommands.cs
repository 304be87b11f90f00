namespace ZalvaVex.Core.Enumerators
{
    public enum RemoteCommands
    {
        None,
        Continuation,
        NextPlay,
        PreviousPlay,
        PlayPause,
        Rewind,
        FastForward,
        RewindSlow,
        FastForwardSlow,
        RewindFast,
        FastForwardFast,
        EjectMedia,
        ToggleFullScreen,
        MoveToNextMonitor,
        MoveToPreviousMonitor,
        NextFrame,
        PreviousFrame,
        CreateNewPlay,
        EndCurrentPlay,
        UpdateInPoint,
        UpdateOutPoint,
        ToggleCreateEvents
    }
}
