// Stands in for Apple's bindings (Xamarin.Mac): GameController. A test or try connects a controller
// and sets its buttons, dpad and triggers; the connect and disconnect notifications reach observers.
using System;
using System.Collections.Generic;
using Foundation;

namespace GameController
{
    public class GCControllerButtonInput
    {
        public float Value { get; set; }
        public bool IsPressed { get => Value > 0; set => Value = value ? 1 : 0; }
    }

    public class GCControllerDirectionPad
    {
        public GCControllerButtonInput Up { get; } = new GCControllerButtonInput();
        public GCControllerButtonInput Down { get; } = new GCControllerButtonInput();
        public GCControllerButtonInput Left { get; } = new GCControllerButtonInput();
        public GCControllerButtonInput Right { get; } = new GCControllerButtonInput();
    }

    public class GCExtendedGamepad : NSObject
    {
        public GCControllerButtonInput ButtonA { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput ButtonB { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput ButtonX { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput ButtonY { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput LeftShoulder { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput RightShoulder { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput LeftTrigger { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput RightTrigger { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput LeftThumbstickButton { get; private set; } = new GCControllerButtonInput();
        public GCControllerButtonInput RightThumbstickButton { get; private set; } = new GCControllerButtonInput();
        public GCControllerDirectionPad DPad { get; private set; } = new GCControllerDirectionPad();

        /// <summary>A copy of the pad's state at this moment.</summary>
        public GCExtendedGamepadSnapshot SaveSnapshot()
        {
            var snapshot = new GCExtendedGamepadSnapshot();
            foreach (var property in typeof(GCExtendedGamepad).GetProperties())
            {
                if (property.GetValue(this) is GCControllerButtonInput button)
                    property.SetValue(snapshot, new GCControllerButtonInput { Value = button.Value });
            }
            foreach (var (from, to) in new[] { (DPad.Up, snapshot.DPad.Up), (DPad.Down, snapshot.DPad.Down), (DPad.Left, snapshot.DPad.Left), (DPad.Right, snapshot.DPad.Right) })
                to.Value = from.Value;
            return snapshot;
        }
    }

    public class GCExtendedGamepadSnapshot : GCExtendedGamepad { }

    public class GCController : NSObject
    {
        static readonly List<GCController> controllers = new List<GCController>();
        static event EventHandler<NSNotification> Connected, Disconnected;

        public static GCController[] Controllers => controllers.ToArray();
        /// <summary>
        /// Apple's VendorName is read-only; this stub lets a caller set it.
        /// </summary>
        public string VendorName { get; set; }
        public GCExtendedGamepad ExtendedGamepad { get; private set; } = new GCExtendedGamepad();

        public static class Notifications
        {
            /// <summary>
            /// Xamarin.Mac's observe helpers return an NSObject token that removes the observer;
            /// these return nothing, so a handler stays subscribed.
            /// </summary>
            public static void ObserveDidConnect(EventHandler<NSNotification> handler) => Connected += handler;
            public static void ObserveDidDisconnect(EventHandler<NSNotification> handler) => Disconnected += handler;
        }

        /// <summary>Plugs the controller in and tells the observers.</summary>
        public static void Connect(GCController controller)
        {
            // Apple's GCController has no Connect or Disconnect, because the system adds and
            // removes controllers; in this stub the caller does both.
            controllers.Add(controller);
            Connected?.Invoke(null, new NSNotification("GCControllerDidConnectNotification", controller));
        }

        /// <summary>Unplugs the controller: its gamepad is gone, and the observers are told.</summary>
        public static void Disconnect(GCController controller)
        {
            controllers.Remove(controller);
            controller.ExtendedGamepad = null;
            Disconnected?.Invoke(null, new NSNotification("GCControllerDidDisconnectNotification", controller));
        }
    }
}
