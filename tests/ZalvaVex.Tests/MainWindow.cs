/*
 * Test helpers that open the main window and reach into its controls. Open prepares stdin, the
 * logger and the shared TempoSettings before the storyboard builds the window. The other helpers
 * find rows, open context menus, read table cells and fetch outlets, so tests can act on the UI
 * without events from a real user.
 */
using AppKit;
using ZalvaVex.Core;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Tests
{
    /// <summary>
    /// The main window as LoginViewController opens it after a good sign-in check, with the answers
    /// that its alerts and panels read on stdin.
    /// </summary>
    public static class MainWindow
    {
        /// <summary>
        /// Stdin is set before the window is built, so alerts shown while it loads already read
        /// these answers.
        /// </summary>
        public static ViewController Open(string library, string answers = "", UserModel user = null)
        {
            Console.SetIn(new StringReader(answers));
            NLogger.InitializeLogger();
            TempoSettings.LibraryPath = library;
            TempoSettings.User = user;
            var window = (NSWindowController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("MainWindowController");
            window.ShowWindow(null);
            return (ViewController)window.ContentViewController;
        }

        /// <summary>Runs the main loop until the condition holds.</summary>
        public static void RunUntil(Func<bool> condition)
        {
            // Waits at most 30 s; the assert afterward turns a timeout into a failed test.
            NSApplication.MainLoop.Run(condition, TimeSpan.FromSeconds(30));
            Xunit.Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Walks the outline row by row, expanding each item after checking it, so its children
        /// become rows further down the same loop; returns null when no item has that name.
        /// </summary>
        public static DisplayItemMac Row(this ViewController vc, string name)
        {
            var outline = vc.SystemTreeOutlineView;
            for (nint row = 0; row < outline.RowCount; row++)
            {
                var item = (DisplayItemMac)outline.ItemAtRow(row);
                if (item.Name == name) return item;
                outline.ExpandItem(item);
            }
            return null;
        }

        /// <summary>Right-clicks the row of the named item and returns the menu's item identifiers.</summary>
        public static string[] OpenMenu(this ViewController vc, params string[] names)
        {
            var outline = vc.SystemTreeOutlineView;
            // The first name is clicked to replace the selection, and each further name is added
            // to it.
            var rows = names.Select(n => outline.RowForItem(vc.Row(n))).ToList();
            outline.ClickRow(rows[0]);
            foreach (var row in rows.Skip(1)) outline.SelectRow(row, true);
            outline.Menu.Open();
            return outline.Menu.Items.Select(i => i.Identifier).ToArray();
        }

        public static void Choose(this ViewController vc, string identifier)
        {
            var menu = vc.SystemTreeOutlineView.Menu;
            // The menu action is posted to the main loop, so it runs only when the loop next runs.
            NSApplication.MainLoop.Post(() => menu.PerformActionForItem(Array.FindIndex(menu.Items, i => i.Identifier == identifier)));
        }

        /// <summary>
        /// Finds the column by identifier and reads the text field of every row in it.
        /// </summary>
        public static string[] Cells(this NSTableView table, string column) =>
            Enumerable.Range(0, (int)table.RowCount).Select(r => ((NSTextField)table.GetView(Array.FindIndex(table.TableColumns(), c => c.Identifier == column), r, true)).StringValue).ToArray();

        /// <summary>
        /// Looks up the outlet as a property, public or not; an unknown name makes GetProperty
        /// return null and the call fails.
        /// </summary>
        public static T Outlet<T>(this NSViewController controller, string name) =>
            (T)controller.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(controller);
    }
}
