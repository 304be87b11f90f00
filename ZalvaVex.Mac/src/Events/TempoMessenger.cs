/*
 * Routes a Message, which is a command plus optional data, from a sender to a single listener
 * found by a target name.
 */
using System;
using System.Collections.Generic;

namespace ZalvaVex.Mac.Events
{
    /// <summary>
    /// Carries a command from one screen to the listener registered under a target name.
    /// </summary>
    public static class TempoMessenger
    {
        private static readonly Dictionary<string, EventHandler<Message>> Listeners = new Dictionary<string, EventHandler<Message>>();

        public static void Register(string target, EventHandler<Message> listener)
        {
            // Assigning through the indexer replaces any listener already stored under the same
            // name, so each target has at most one listener.
            Listeners[target] = listener;
        }

        public static void SendNotification(object sender, Message message, string target)
        {
            // A message sent to a target with no registered listener is dropped without an error.
            if (Listeners.TryGetValue(target, out var listener))
            {
                listener(sender, message);
            }
        }
    }

    public class Message : EventArgs
    {
        public Command Command { get; }
        public object Data { get; }

        public Message(Command command, object data)
        {
            Command = command;
            Data = data;
        }
    }
}
