/*
 * Drives the Fields window and the Preferences window through their buttons and outlets. The tests
 * check that each change reaches both the saved files (the columns file and the settings file) and
 * the main window's table or tree. Alerts print to a captured stdout, and stdin supplies the
 * answers that prompts and the folder chooser read.
 */
using AppKit;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Mac;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Tests
{
    public class FieldsAndPreferencesTests
    {
        [Fact]
        public void FieldsWindowAddsAFieldRefusesADuplicateAndTheTableFollows()
        {
            // Fields... opens a new window, so its controller is taken from the last window of the
            // app.
            var vc = MainWindow.Open(TestMedia.NewFolder());
            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Fields...").PerformClick(null);
            var fields = (FieldsViewController)NSApplication.SharedApplication.Windows.Last().ContentViewController;
            NSButton Button(string title) => fields.View.Subviews.OfType<NSButton>().First(b => b.Title == title);
            var name = fields.Outlet<NSTextField>("FieldNameTextField");
            var printed = new StringWriter();
            Console.SetOut(printed);

            Button("Add").PerformClick(null);
            // Down is already a field, so OK is refused with a message.
            name.Edit("Down");
            Button("OK").PerformClick(null);
            Assert.Contains("This field already exists", printed.ToString());
            name.Edit("Weather");
            fields.Outlet<NSPopUpButton>("FieldTypeDropDown").SelectItem("Integer");
            Button("OK").PerformClick(null);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            // A new field is saved at the end of the columns and added as the last column of the
            // playlist table.
            var saved = TempoFunctions.LoadColumns().Last();
            Assert.Equal(("Weather", Core.Enumerators.UnboundColumnType.Integer), (saved.FieldName, saved.FieldType));
            Assert.Equal("Weather", vc.PlaylistTableView.TableColumns().OfType<MacTempoColumn>().Last().Identifier);

            var table = fields.Outlet<NSTableView>("FieldsTableView");
            // Rows are found by their FieldName text; selecting Comments and changing its name
            // renames that field to Notes.
            table.ClickRow(Array.IndexOf(table.Cells("FieldName"), "Comments"));
            name.Edit("Notes");
            Button("OK").PerformClick(null);
            table.ClickRow(Array.IndexOf(table.Cells("FieldName"), "Hash"));
            Button("Delete").PerformClick(null);
            var columns = vc.PlaylistTableView.TableColumns().Select(c => c.Identifier).ToList();
            Assert.Contains("Notes", columns);
            Assert.DoesNotContain("Comments", columns);
            Assert.DoesNotContain("Hash", TempoFunctions.LoadColumns().Select(c => c.FieldName));

            // Add followed by OK with no name saves a field named "New Field".
            Button("Add").PerformClick(null);
            Button("OK").PerformClick(null);
            Assert.Equal("New Field", TempoFunctions.LoadColumns().Last().FieldName);

            Console.SetOut(printed);
            // Stdin holds the answers for the prompts that follow.
            Console.SetIn(new StringReader("\nNo\n"));
            var type = fields.Outlet<NSPopUpButton>("FieldTypeDropDown");
            table.ClickRow(Array.IndexOf(table.Cells("FieldName"), "Notes"));
            name.Edit("Down");
            type.SelectItem("Integer");
            Button("OK").PerformClick(null);
            // Renaming Notes to an existing field is refused.
            Assert.Contains("This targeted field already exists", printed.ToString());
            name.Edit("Remarks");
            Button("OK").PerformClick(null);
            // Giving Remarks a different type asks for confirmation first.
            Assert.Contains("You are changing the data type", printed.ToString());
            Button("Cancel").PerformClick(null);
            name.Edit("Remarks");
            Button("OK").PerformClick(null);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // After Cancel and a plain rename, Down is still unique and Remarks kept the String
            // type.
            Assert.Single(TempoFunctions.LoadColumns(), c => c.FieldName == "Down");
            Assert.Contains(TempoFunctions.LoadColumns(), c => c.FieldName == "Remarks" && c.FieldType == Core.Enumerators.UnboundColumnType.String);
        }

        [Fact]
        public void PreferencesSaveTheSettingsAndTellTheMainWindow()
        {
            var vc = MainWindow.Open(TestMedia.NewFolder());
            var newLibrary = TestMedia.NewFolder();
            Directory.CreateDirectory(Path.Combine(newLibrary, "Season"));
            // Audio starts enabled so that clicking the checkbox turns it off.
            TempoSettings.IsAudioEnabled = true;
            var prefs = (PreferencesViewController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("PreferencesViewController");
            var window = new NSWindow { ContentViewController = prefs };
            window.MakeKeyAndOrderFront(null);
            // Stdin answers the library folder chooser with the new library path.
            Console.SetIn(new StringReader(newLibrary + "\n\n"));

            prefs.View.Subviews.OfType<NSButton>().First(b => b.Title == "Choose...").PerformClick(null);
            prefs.Outlet<NSTextField>("DefaultDurationTextField").Edit("7.5");
            prefs.Outlet<NSButton>("EnableAudioCheckBox").PerformClick(null);
            // The settings file is checked right after the window closes.
            window.Close();

            var saved = JObject.Parse(File.ReadAllText(TempoSettings.SettingsPath));
            Assert.Equal(newLibrary, (string)saved["LibraryPath"]);
            Assert.Equal(7.5, (double)saved["DefaultSkipLength"]);
            Assert.False((bool)saved["IsAudioEnabled"]);
            // The main window reloads its tree from the new library, so the Season folder shows
            // up, and its player follows the audio setting.
            Assert.NotNull(vc.Row("Season"));
            Assert.True(vc.VideoPlayer.Player.Muted);
            // Restores the shared audio flag for later tests.
            TempoSettings.IsAudioEnabled = true;
        }
    }
}
