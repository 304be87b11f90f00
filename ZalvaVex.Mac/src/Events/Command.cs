/*
 * Lists six commands, such as refreshing columns, setting audio or getting a save destination.
 */
namespace ZalvaVex.Mac.Events {
    public enum Command {
        RefreshColumns,
        RefreshLibrary,
        SetAudio,
        SetCurrentMediaObjectId,
        LoadFilterData,
        GetSaveDestination
    }
}
