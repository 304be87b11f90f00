/*
 * Event arguments carrying the remote command that changed, as a public field.
 */
#pragma warning disable CS1591

namespace ZalvaVex.Core.Remotes
{
  public class CommandChangedEventArgs
  {
    public Enumerators.RemoteCommands Command;

    public CommandChangedEventArgs(Enumerators.RemoteCommands command)
    {
      Command = command;
    }
  }

}
