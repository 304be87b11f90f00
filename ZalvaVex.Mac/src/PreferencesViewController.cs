/*
 * Shows the stored preferences when the view loads and writes back only what the user changed when
 * the view goes away. ViewDidLoad snapshots the library path, default skip length and audio flag
 * into the init fields and fills the controls. It also builds the monitor list with one item per
 * screen, each tagged with its screen index. ViewWillDisappear compares each control with its
 * snapshot and validates the new value before updating the shared settings. It notifies the main
 * view controller of library and audio changes, and saves to disk once if anything was accepted.
 * Two buttons show subscription-cancellation instructions and let the user pick a library folder.
 */
using System;
using AppKit;
using Foundation;
using ZalvaVex.Core;

namespace ZalvaVex.Mac
{
    [Register("PreferencesViewController")]
    public class PreferencesViewController : NSViewController
    {

        /// <summary>
        /// Snapshots taken in ViewDidLoad. ViewWillDisappear saves the path, duration or audio
        /// setting only when its control differs from the matching snapshot.
        /// </summary>
        private string initLibraryPath;
        private double initDuration = 0;
        private int initEnableAudio = 0;
        private int initMonitorIndex = 0;
        public PreferencesViewController(IntPtr handle) : base(handle)
        {
        }
        public override void ViewDidLoad()
        {
            try
            {
                initLibraryPath = TempoSettings.LibraryPath;
                LibraryPathTextField.StringValue = initLibraryPath;

                initDuration = TempoSettings.DefaultSkipLength;
                DefaultDurationTextField.DoubleValue = initDuration;

                // The check box works on integers, so the flag is held as 1 for on and 0 for off.
                initEnableAudio = Convert.ToInt32(TempoSettings.IsAudioEnabled);
                EnableAudioCheckBox.IntValue = initEnableAudio;

                NSScreen[] screens = NSScreen.Screens;
                nint osVersionMajor = NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major;
                nint osVersionMinor = NSProcessInfo.ProcessInfo.OperatingSystemVersion.Minor;
                // Item i of the drop-down corresponds to screens[i], and its tag is set to i so
                // that the selection maps back to a screen index.
                for (int i = 0; i < screens.Length; i++)
                {
                    string monitorName;
                    // LocalizedName is used only on macOS 10.15 or later. Earlier systems get a
                    // 1-based label, so index 0 shows as Screen 1.
                    if ((osVersionMajor == 10 && osVersionMinor >= 15) || osVersionMajor >= 11)
                    {
                        monitorName = screens[i].LocalizedName;
                    }
                    else
                    {
                        monitorName = "Screen " + (i + 1).ToString();
                    }

                    // The screen that NSScreen reports as the main screen gets the Primary suffix.
                    if (NSScreen.MainScreen == screens[i])
                    {
                        MonitorDropDown.AddItem(monitorName + " - Primary");
                    }
                    else
                    {
                        MonitorDropDown.AddItem(monitorName);
                    }

                    MonitorDropDown.Items()[i].Tag = i;

                }

                // A stored index at or beyond the screen count leaves the drop-down's default
                // selection in place; for example, index 2 with only two screens.
                if(TempoSettings.MonitorIndex < screens.Length)
                {
                    MonitorDropDown.SelectItemWithTag(TempoSettings.MonitorIndex);
                }
            }
            catch (Exception e)
            {
                NLogger.Logger.Error(e);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error loading existing settings.\n\nError: " + e.Message, "Error", AlertButtons.OK);
            }
        }

        public override void ViewWillDisappear()
        {
            try
            {
                // Tracks whether any setting was accepted, so the settings file is written at most
                // once.
                bool needSave = false;
                if (LibraryPathTextField.StringValue != initLibraryPath)
                {
                    // A path that doesn't exist is refused with an alert, and the stored path is
                    // kept.
                    if (System.IO.Directory.Exists(LibraryPathTextField.StringValue))
                    {
                        TempoSettings.LibraryPath = LibraryPathTextField.StringValue;
                        // The main view controller is told to reload its library after the path
                        // changes.
                        Events.TempoMessenger.SendNotification(this, new Events.Message(Events.Command.RefreshLibrary, null), "mainviewcontroller");
                        needSave = true;
                    }
                    else
                    {
                        ViewController.ShowAlertBox(NSAlertStyle.Informational, "The specified library path does not exist. No change will be made.", "Directory Not Found", AlertButtons.OK);
                    }
                }
                if (DefaultDurationTextField.DoubleValue != initDuration)
                {
                    // Zero and negative lengths are refused with an alert, and the old value
                    // stays.
                    if (DefaultDurationTextField.DoubleValue > 0)
                    {
                        TempoSettings.DefaultSkipLength = DefaultDurationTextField.DoubleValue;
                        needSave = true;
                    }
                    else
                    {
                        ViewController.ShowAlertBox(NSAlertStyle.Informational, "The specified skip duration cannot be zero or less. No change will be made", "Error", AlertButtons.OK);
                    }
                }
                if (EnableAudioCheckBox.IntValue != initEnableAudio)
                {
                    // Any nonzero integer state converts to true.
                    TempoSettings.IsAudioEnabled = Convert.ToBoolean(EnableAudioCheckBox.IntValue);

                    // The new audio state travels with the message, so the main view controller
                    // can apply it without reading the settings.
                    Events.TempoMessenger.SendNotification(this, new Events.Message(Events.Command.SetAudio, TempoSettings.IsAudioEnabled), "mainviewcontroller");
                    needSave = true;
                }
                // The monitor choice is compared with the live setting rather than a snapshot. The
                // nint tag is cast to match the stored int index.
                if ((int)MonitorDropDown.SelectedItem.Tag != TempoSettings.MonitorIndex)
                {
                    TempoSettings.MonitorIndex = Convert.ToInt32((long)MonitorDropDown.SelectedItem.Tag);
                    needSave = true;
                }

                if (needSave)
                {
                    TempoSettings.SaveSettings();
                }
            }
            catch (Exception e)
            {
                NLogger.Logger.Error(e);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error saving the settings to disk.\n\nError: " + e.Message, "Error", AlertButtons.OK);
            }
        }

        [Outlet]
        private NSTextField DefaultDurationTextField { get; set; }

        [Outlet]
        private NSButton EnableAudioCheckBox { get; set; }

        [Outlet]
        private NSTextField LibraryPathTextField { get; set; }

        [Outlet]
        private NSPopUpButton MonitorDropDown { get; set; }

        [Action("CancelSubscription:")]
        void CancelSubscription(NSObject sender)
        {
            try
            {
                // This only shows instructions; nothing in the account or the settings is changed
                // here.
                ViewController.ShowAlertBox(NSAlertStyle.Informational, "If you signed up for Tempo through your PayPal account:\n\n1. Go to paypal.com and login to your account.\n2. Click the gear(settings) icon in the top right and click the Payments tab.\n3. Click manage automatic payments.\n4. Find the subscription for Tempo and cancel.\n\nIf you did not use a PayPal account please contact support@clipreview.example.", "Cancel Subscription", AlertButtons.OK);
            }
            catch (Exception e)
            {
                NLogger.Logger.Error(e);
            }

        }

        [Action("ChooseFolderButtonAction:")]
        void ChooseFolderButtonAction(NSObject sender)
        {
            try
            {
                NLogger.Logger.Info("Choose folder action");
                NSOpenPanel panel = NSOpenPanel.OpenPanel;
                panel.CanChooseFiles = false;
                panel.CanChooseDirectories = true;
                panel.AllowsMultipleSelection = false;
                // A modal response of 1 is the OK result; cancelling leaves the text field
                // unchanged. The chosen folder is only stored once the view disappears and the
                // path is checked.
                if (panel.RunModal() == 1)
                {
                    LibraryPathTextField.StringValue = panel.Urls[0].Path;
                }
            }
            catch (Exception e)
            {
                NLogger.Logger.Error(e);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error getting the directory.\n\nError: " + e.Message, "Error", AlertButtons.OK);
            }
        }

        /// <summary>
        /// Each outlet's native wrapper is disposed and the property nulled, so a repeat call does
        /// nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (DefaultDurationTextField != null)
            {
                DefaultDurationTextField.Dispose();
                DefaultDurationTextField = null;
            }

            if (EnableAudioCheckBox != null)
            {
                EnableAudioCheckBox.Dispose();
                EnableAudioCheckBox = null;
            }

            if (LibraryPathTextField != null)
            {
                LibraryPathTextField.Dispose();
                LibraryPathTextField = null;
            }

            if (MonitorDropDown != null)
            {
                MonitorDropDown.Dispose();
                MonitorDropDown = null;
            }
        }
    }
}
