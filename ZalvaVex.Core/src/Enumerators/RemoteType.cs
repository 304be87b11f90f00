/*
 * Kinds of remote control; None is the default zero value.
 */
namespace ZalvaVex.Core.Enumerators
{
    public enum RemoteType
    {
        None,
        Xbox
    }
}
