/*
 * Playback speeds, each forward value followed by its reverse, then Pause.
 */
namespace ZalvaVex.Core.Enumerators
{
    public enum VideoPlayerRate
    {
        Normal,
        RevNormal,
        Fast,
        RevFast,
        Slow,
        RevSlow,
        Frame,
        RevFrame,
        Pause
    }
}
