using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TinyTaskbar.Properties;
using Xunit;

namespace TinyTaskbar.Tests
{
    public class MainFormTests
    {
        private static readonly Rectangle area = Screen.PrimaryScreen.WorkingArea;

        [Fact]
        public void StartDocksTheBarAtTheBottomAndItsMenuEndsIt()
        {
            using (Bar bar = new Bar().Start())
            {
                Assert.Equal(new Rectangle(area.Left, area.Bottom - Settings.Default.TaskbarHeight, area.Width, Settings.Default.TaskbarHeight),
                    bar.OnUi(() => bar.Form.RectangleToScreen(bar.Form.ClientRectangle)));
                bar.WaitForTheSweep();
                Bar.WaitFor(() =>
                {
                    bar.Mouse(bar.Form, area.Width / 2, 10, "click 3 sleep 0.5");
                    return bar.OnUi(() => bar.Form.ContextMenuStrip.Visible);
                });
                Assert.Equal(new[] { Settings.Default.ContextMenuExitText }, bar.OnUi(() => bar.Form.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()));
                bar.ClickMenuItem(bar.Form.ContextMenuStrip);
                Assert.True(bar.Ended());
            }
        }

        [Fact]
        public void StartListsTheWindowsOfTheListedClasses()
        {
            using (var bar = new Bar())
            {
                bar.Window("Alpha         cut here");
                bar.Window("Other", "XTerm");
                bar.Start();
                Bar.WaitFor(() => bar.Labels().SequenceEqual(new[] { "Alpha" }));
            }
        }

        [Fact]
        public void AWindowOpenedLaterGetsAHighlightedButtonAtTheEnd()
        {
            using (var bar = new Bar())
            {
                bar.Window("First");
                bar.Start();
                // Under Mono each new process, the xterm's shell too, gets a highlighted "null"
                // button (README.md) that the sweep removes: parked here, only the window gets one.
                ((System.Management.ManagementEventWatcher)bar.Field("watchProcessStarted")).Stop();
                bar.Window("Later", "XTerm");
                Bar.WaitFor(() => bar.Labels().SequenceEqual(new[] { "First", "Later" }) && bar.Buttons()[1].BackColor == Settings.Default.BackDark);
            }
        }

        [Fact]
        public void AStartedProcessGetsAButtonThatGoesWhenItStops()
        {
            using (Bar bar = new Bar().Start())
            {
                // Under Mono a process has no main window, so the sweep would remove its button:
                // parked here, only the stop event can.
                Bar.WaitFor(() => bar.Labels().Length == 0);
                ((System.Threading.Timer)bar.Field("checkButtons")).Change(Timeout.Infinite, Timeout.Infinite);
                System.Diagnostics.Process sleep = bar.Launch("sleep", "60");
                Bar.WaitFor(() => bar.Labels().SequenceEqual(new[] { "null" }) && bar.Buttons()[0].BackColor == Settings.Default.BackDark);
                sleep.Kill();
                Bar.WaitFor(() => bar.Labels().Length == 0);
            }
        }

        [Fact]
        public void AClickBringsTheWindowToTheFrontAndMovesTheHighlight()
        {
            using (var bar = new Bar())
            {
                int first = bar.Window("First");
                int second = bar.Window("Second");
                bar.Start();
                Bar.WaitFor(() => bar.Labels().Length == 2);
                Button[] buttons = bar.Buttons();
                Button firstButton = buttons.Single(button => button.Controls[0].Text == "First");
                Button secondButton = buttons.Single(button => button.Controls[0].Text == "Second");
                // Under Mono each process gets a highlighted button (README.md), xdotool's too: it
                // waits before its click, so that button comes first.
                bar.Mouse(firstButton.Controls[0], 20, 10, "sleep 1 click 1");
                Bar.WaitFor(() => firstButton.BackColor == Settings.Default.BackDark && firstButton.Controls[0].BackColor == Settings.Default.BackDark);
                Assert.Equal(first.ToString(), bar.Run("xdotool", "getwindowfocus"));
                bar.Mouse(secondButton.Controls[1], 8, 8, "sleep 1 click 1");
                Bar.WaitFor(() => secondButton.BackColor == Settings.Default.BackDark);
                Assert.Equal(second.ToString(), bar.Run("xdotool", "getwindowfocus"));
                Assert.Equal(Settings.Default.BackNormal, firstButton.BackColor);
                Assert.Equal(Settings.Default.BackNormal, firstButton.Controls[0].BackColor);
                // The bar's tasks wait on Invoke while they hold the lock: a click must leave the UI
                // thread free for them.
                bool served;
                lock (bar.Field("accessTaskbarButtons"))
                {
                    bar.Mouse(firstButton.Controls[0], 20, 10, "click 1 sleep 1");
                    served = bar.Form.BeginInvoke((MethodInvoker)(() => { })).AsyncWaitHandle.WaitOne(5000);
                }
                Assert.True(served);
                Bar.WaitFor(() => firstButton.BackColor == Settings.Default.BackDark);
            }
        }

        [Fact]
        public void QuitProcessClosesTheWindowAndItsButtonGoes()
        {
            using (var bar = new Bar())
            {
                int window = bar.Window("Doomed");
                bar.Start();
                Bar.WaitFor(() => bar.Labels().Length == 1);
                bar.Mouse(bar.Buttons()[0].Controls[0], 20, 10, "click 3");
                bar.ClickMenuItem((ContextMenuStrip)bar.Field("TaskbarButtonContextMenu"));
                Bar.WaitFor(() => bar.Run("xdotool", $"getwindowname {window}") == "" && bar.Labels().Length == 0);
            }
        }

        [Fact]
        public void TheSweepFollowsTitlesAndDropsClosedWindows()
        {
            using (var bar = new Bar())
            {
                int window = bar.Window("Before");
                bar.Start();
                Bar.WaitFor(() => bar.Labels().SequenceEqual(new[] { "Before" }));
                bar.Run("xdotool", $"set_window --name After {window}");
                Bar.WaitFor(() => bar.Labels().SequenceEqual(new[] { "After" }));
                bar.Run("xdotool", $"windowkill {window}");
                Bar.WaitFor(() => bar.Labels().Length == 0);
            }
        }

        [Fact]
        public void DraggingALabelDropsTheButtonIntoAnotherSlot()
        {
            using (var bar = new Bar())
            {
                bar.Window("First");
                bar.Window("Second");
                bar.Start();
                Bar.WaitFor(() => bar.Labels().Length == 2);
                string[] labels = bar.Labels();
                bar.Mouse(bar.Buttons()[1].Controls[0], 20, 10, "mousedown 1 sleep 0.3 mousemove_relative -- -20 0 sleep 0.5 mousemove_relative -- -100 0 sleep 0.5 mousemove_relative -- -100 0 sleep 0.5 mouseup 1");
                Bar.WaitFor(() => bar.Labels().SequenceEqual(labels.Reverse()));
            }
        }

        [Fact]
        public void TheTrayIconStripIsCopiedToTheRightEnd()
        {
            using (var bar = new Bar())
            {
                bar.Launch(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Bar).Assembly.Location), "tray"), "3");
                Thread.Sleep(500);
                bar.Start();
                Bar.WaitFor(() => bar.Field("systrayBox") is PictureBox box && bar.OnUi(() => box.Image != null && box.Right == area.Width - 1));
                var tray = (PictureBox)bar.Field("systrayBox");
                var image = (Bitmap)bar.OnUi(() => tray.Image);
                Assert.Equal(3, bar.OnUi(() => Enumerable.Range(0, image.Width).Select(x => image.GetPixel(x, 10)).Where(colour => colour.R + colour.G + colour.B > 0).Distinct().Count()));
                Assert.Equal(bar.Form.Width - tray.Width - 10, (int)bar.Field("buttonAreaWidth"));
                // Each refresh releases the image it replaces.
                Bar.WaitFor(() => bar.OnUi(() => tray.Image) != image);
                Assert.Throws<ArgumentException>(() => image.Width);
            }
        }

        [Fact]
        public void ButtonsShrinkWhenManyAndGrowBackUpToTheMaximum()
        {
            using (var bar = new Bar())
            {
                int[] windows = Enumerable.Range(1, 8).Select(number => bar.Window("Window " + number)).ToArray();
                bar.Start();
                Bar.WaitFor(() => bar.Labels().Length == 8);
                Assert.True(bar.Buttons()[0].Width < Settings.Default.ButtonMaxWidth - Settings.Default.ButtonSpacing);
                foreach (int window in windows.Skip(1))
                {
                    bar.Run("xdotool", $"windowkill {window}");
                }
                Bar.WaitFor(() => bar.Labels().Length == 1 && bar.Buttons()[0].Width == Settings.Default.ButtonMaxWidth - Settings.Default.ButtonSpacing);
            }
        }

        [Fact]
        public void ExitSavesTheButtonsInDisplayOrder()
        {
            using (var bar = new Bar())
            {
                int first = bar.Window("First");
                int second = bar.Window("Second");
                bar.Start();
                Bar.WaitFor(() => bar.Labels().Length == 2);
                int[] shown = bar.Labels().Select(label => label == "First" ? first : second).ToArray();
                bar.Exit();
                Assert.Equal(shown.Select(window => (0, window)), new UserSettings().SavedButtonInfos);
            }
        }

        [Fact]
        public void StartRestoresTheSavedOrder()
        {
            using (var bar = new Bar())
            {
                int first = bar.Window("First");
                int second = bar.Window("Second");
                // Listed from the top, the newer window would come first.
                new UserSettings { SavedButtonInfos = new List<(int ProcessId, int WindowHandle)> { (0, first), (0, second) } }.Save();
                bar.Start();
                Bar.WaitFor(() => bar.Labels().SequenceEqual(new[] { "First", "Second" }));
            }
        }
    }
}
