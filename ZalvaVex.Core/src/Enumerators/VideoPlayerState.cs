/*
 * Playback states with fixed codes, so the default value is Stopped.
 */
namespace ZalvaVex.Core.Enumerators
{
    public enum VideoPlayerState
    {
        Stopped = 0,
        Paused = 1,
        Playing = 2
    }
}
