/*
 * Drives the settings window and its ini reader through reflection, on the shared window thread
 * that Programs.OnOwnThread provides. Each window test makes a temporary game folder, then writes
 * System/goptions.ini or leaves it out. It opens the window with the current directory set to that
 * folder, then reads or sets the private combo boxes and buttons by field name. Save tests read
 * the file back through IniFile, so they rely on IniFile reading what it wrote, and IniFileTests
 * checks that reader and writer on their own. Dragging and clicking use real pointer events from
 * xdotool, so those tests need a display.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Options;
using Xunit;

namespace Security.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Header of the section the window reads and saves; IniFile calls pass the same name
        /// without the brackets.
        /// </summary>
        private const string Section = "[CelestiaLuna Options]";

        // The settings window opened in a game folder, as Options.exe starts it there.
        private static Form Open(TempDir game)
        {
            // Made here too so the window has a System folder even when a test writes no file, as
            // the drag and button tests do.
            Directory.CreateDirectory(game["System"]);
            // The tests place goptions.ini relative to this directory, so it must be set before
            // the instance is made; TempDir.Dispose puts it back to the test folder.
            Environment.CurrentDirectory = game.Path;
            // The form type is looked up by name in the assembly that holds IniFile and built
            // through its parameterless constructor.
            var form = (Form)Activator.CreateInstance(typeof(IniFile).Assembly.GetType("Options.Options"));
            // Show raises the form's Load, and the tests read the boxes only after this.
            form.Show();
            return form;
        }

        private static ComboBox Box(Form form, string name)
        {
            return Private.Get<ComboBox>(form, name);
        }

        private static string ScreenMode()
        {
            // Screen modes are listed as "W x H" while the file holds "W H"; a 1920 by 1080 screen
            // gives "1920 x 1080" here and "1920 1080" after the tests' Replace.
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            return screen.Width + " x " + screen.Height;
        }

        [Fact]
        public void OpensWithTheScreenModesAndTheSavedChoices()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                {
                    Directory.CreateDirectory(game["System"]);
                    // Values are stored lower case or as numbers and shown under display names:
                    // windowMode=2 must select Fullscreen Borderless, skin=pink Pink, and
                    // texture=1 High Quality.
                    File.WriteAllText(game["System/goptions.ini"], Section + "\r\nresolution=" + ScreenMode().Replace(" x ", " ") + "\r\nwindowMode=2\r\naa=4\r\nskin=pink\r\ntexture=1\r\n");
                    using (Form form = Open(game))
                    {
                        string[] modes = Box(form, "resolutionBox").Items.Cast<string>().ToArray();
                        Assert.Contains(ScreenMode(), modes);
                        // Split('x')[0] keeps the width with a trailing space, which int.Parse
                        // accepts; "1280 x 1024" gives 1280, so every listed mode must be at least
                        // 800 wide.
                        Assert.All(modes, m => Assert.True(int.Parse(m.Split('x')[0]) >= 800));
                        // OrderBy is stable, so this holds exactly when widths never fall from one
                        // item to the next.
                        Assert.Equal(modes.OrderBy(m => int.Parse(m.Split('x')[0])), modes);
                        Assert.Equal(ScreenMode(), Box(form, "resolutionBox").SelectedItem);
                        Assert.Equal("Fullscreen Borderless", Box(form, "winBox").SelectedItem);
                        Assert.Equal("4", Box(form, "aaBox").SelectedItem);
                        Assert.Equal("Pink", Box(form, "skinBox").SelectedItem);
                        Assert.Equal("High Quality", Box(form, "textureBox").SelectedItem);
                    }
                }
            });
        }

        [Fact]
        public void MissingOrGarbledFileOpensWithTheDefaults()
        {
            Programs.OnOwnThread(() =>
            {
                // null means no file at all; the second text has the right section, but its values
                // are ones the window must not take: a non-number mode, antialias 3, an empty
                // skin, texture 9 and a one-part resolution.
                foreach (string content in new[] { null, Section + "\r\nwindowMode=x\r\naa=3\r\nskin=\r\ntexture=9\r\nresolution=1\r\n" })
                {
                    using (var game = new TempDir())
                    {
                        Directory.CreateDirectory(game["System"]);
                        if (content != null)
                            File.WriteAllText(game["System/goptions.ini"], content);
                        using (Form form = Open(game))
                        {
                            Assert.Equal("Windowed", Box(form, "winBox").SelectedItem);
                            Assert.Equal("Blue", Box(form, "skinBox").SelectedItem);
                            Assert.Equal("0", Box(form, "aaBox").SelectedItem);
                            Assert.Equal("Low Quality", Box(form, "textureBox").SelectedItem);
                            // 1024 x 768 is expected only where the mode list offers it; otherwise
                            // no mode is selected and SelectedItem is null.
                            bool listed = Box(form, "resolutionBox").Items.Contains("1024 x 768");
                            Assert.Equal(listed ? "1024 x 768" : null, Box(form, "resolutionBox").SelectedItem);
                        }
                    }
                }
            });
        }

        [Fact]
        public void SaveWritesTheChoicesAndKeepsTheRest()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                {
                    Directory.CreateDirectory(game["System"]);
                    // An unrelated section comes first and an unknown key sits in the window's own
                    // section; both must survive the save.
                    File.WriteAllText(game["System/goptions.ini"], "[Other]\r\nkey=1\r\n" + Section + "\r\nextra=keep\r\n");
                    using (Form form = Open(game))
                    {
                        Box(form, "resolutionBox").SelectedItem = ScreenMode();
                        // Indexes map straight to the saved numbers: winBox index 1 is written as
                        // windowMode=1 and textureBox index 1 as texture=1.
                        Box(form, "winBox").SelectedIndex = 1;
                        Box(form, "aaBox").SelectedItem = "8";
                        // The display name Grey must be written lower case, as grey.
                        Box(form, "skinBox").SelectedItem = "Grey";
                        Box(form, "textureBox").SelectedIndex = 1;
                        // PerformClick runs the click handler; the file is read only after the
                        // using block has disposed the form.
                        Private.Get<Button>(form, "saveButton").PerformClick();
                    }
                    var ini = new IniFile(game["System/goptions.ini"]);
                    Assert.Equal(ScreenMode().Replace(" x ", " "), ini.Read("resolution", "CelestiaLuna Options"));
                    Assert.Equal("1", ini.Read("windowMode", "CelestiaLuna Options"));
                    Assert.Equal("8", ini.Read("aa", "CelestiaLuna Options"));
                    Assert.Equal("grey", ini.Read("skin", "CelestiaLuna Options"));
                    Assert.Equal("1", ini.Read("texture", "CelestiaLuna Options"));
                    Assert.Equal("keep", ini.Read("extra", "CelestiaLuna Options"));
                    Assert.Equal("1", ini.Read("key", "Other"));
                }
            });
        }

        [Fact]
        public void CloseLeavesTheFileAsItWas()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                {
                    Directory.CreateDirectory(game["System"]);
                    File.WriteAllText(game["System/goptions.ini"], Section + "\r\nwindowMode=2\r\n");
                    using (Form form = Open(game))
                    {
                        // The changed choice is not saved, and the text is compared byte for byte,
                        // so even a rewrite with the same values would fail.
                        Box(form, "winBox").SelectedIndex = 0;
                        Private.Get<Button>(form, "closeButton").PerformClick();
                    }
                    Assert.Equal(Section + "\r\nwindowMode=2\r\n", File.ReadAllText(game["System/goptions.ini"]));
                }
            });
        }

        [Fact]
        public void DraggingMovesTheWindowAndTheButtonsStillWork()
        {
            Programs.OnOwnThread(() =>
            {
                // Each button gets a fresh folder and window, so the file check after a click sees
                // only that button's effect.
                foreach (string button in new[] { "closeButton", "saveButton" })
                {
                    using (var game = new TempDir())
                    using (Form form = Open(game))
                    {
                        // Pointer button 1 must move the window by exactly the pointer's 50, 30;
                        // button 3 must leave it where it is.
                        Assert.Equal(new Size(50, 30), Programs.Drag(form, new Point(5, 5), 1));
                        Assert.Equal(Size.Empty, Programs.Drag(form, new Point(5, 5), 3));
                        // A real press at the button's centre on the moved window checks that
                        // dragging left the buttons working; both buttons hide the window, and
                        // only save creates the file.
                        Programs.Click(Private.Get<Button>(form, button));
                        Assert.True(Private.WaitFor(() => !form.Visible));
                        Assert.Equal(button == "saveButton", File.Exists(game["System/goptions.ini"]));
                    }
                }
            });
        }

        [Fact]
        public void ButtonImagesFollowThePointer()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (Form form = Open(game))
                {
                    Button save = Private.Get<Button>(form, "saveButton");
                    // dynamic binds HoverImage, DownImage and BaseImage at run time on the
                    // button's own type.
                    dynamic images = save;
                    // The protected pointer handlers are called by reflection, so no pointer is
                    // needed; each step must swap BackgroundImage to the image for that state.
                    Private.Call(save, "OnMouseEnter", EventArgs.Empty);
                    Assert.Same(images.HoverImage, save.BackgroundImage);
                    Private.Call(save, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                    Assert.Same(images.DownImage, save.BackgroundImage);
                    Private.Call(save, "OnMouseLeave", EventArgs.Empty);
                    Assert.Same(images.BaseImage, save.BackgroundImage);
                    // A button with a down image alone gets its base image back when the pointer leaves.
                    using (var plain = (Button)Activator.CreateInstance(save.GetType()))
                    {
                        dynamic downOnly = plain;
                        // Only BackgroundImage and DownImage are set here; BaseImage and
                        // HoverImage stay unset.
                        plain.BackgroundImage = images.BaseImage;
                        downOnly.DownImage = images.DownImage;
                        Private.Call(plain, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                        Private.Call(plain, "OnMouseLeave", EventArgs.Empty);
                        Assert.Same(images.BaseImage, plain.BackgroundImage);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Checks IniFile alone on hand-written files, so its parsing and writing rules hold without
    /// the window.
    /// </summary>
    public class IniFileTests
    {
        [Fact]
        public void ReadsWithoutCaseAndGivesEmptyForMissing()
        {
            Programs.OnOwnThread(() =>
            {
                using (var dir = new TempDir())
                {
                    // Spaces around key and value are dropped: "key = value " reads as "value".
                    File.WriteAllText(dir["a.ini"], "[One]\r\nkey = value \r\n[Two]\r\nkey=other\r\n");
                    var ini = new IniFile(dir["a.ini"]);
                    // Keys and section names match without regard to case: KEY in one finds key in
                    // [One].
                    Assert.Equal("value", ini.Read("KEY", "one"));
                    Assert.Equal("other", ini.Read("key", "Two"));
                    // A missing key, a missing section and a missing file all give the empty
                    // string.
                    Assert.Equal("", ini.Read("none", "One"));
                    Assert.Equal("", ini.Read("key", "Three"));
                    Assert.Equal("", new IniFile(dir["missing.ini"]).Read("key", "One"));
                }
            });
        }

        [Fact]
        public void WritesIntoItsSectionAndKeepsTheRest()
        {
            Programs.OnOwnThread(() =>
            {
                using (var dir = new TempDir())
                {
                    File.WriteAllText(dir["a.ini"], "; note\r\n[One]\r\nkey=1\r\n\r\n[Two]\r\nkey=2\r\n");
                    var ini = new IniFile(dir["a.ini"]);
                    // An existing key is replaced where it stands; a new key goes after its
                    // section's last entry, before the blank line; a new section is added at the
                    // end under the name as passed.
                    ini.Write("key", "changed", "one");
                    ini.Write("added", "3", "One");
                    ini.Write("new", "4", "Three");
                    // The comment line and the blank line must come back unchanged.
                    Assert.Equal(new[] { "; note", "[One]", "key=changed", "added=3", "", "[Two]", "key=2", "[Three]", "new=4" }, File.ReadAllLines(dir["a.ini"]));
                }
            });
        }
    }
}
