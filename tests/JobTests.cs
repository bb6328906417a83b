using System.Linq;
using System.Windows.Forms;
using TinyTaskbar.Properties;
using Xunit;

namespace TinyTaskbar.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartDocksTheBarAtTheBottomWithItsExitMenu()
        {
            using (Bar bar = new Bar().Start())
            {
                System.Drawing.Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(new System.Drawing.Rectangle(area.Left, area.Bottom - Settings.Default.TaskbarHeight, area.Width, Settings.Default.TaskbarHeight),
                    bar.OnUi(() => bar.Form.RectangleToScreen(bar.Form.ClientRectangle)));
                bar.Run("xdotool", $"mousemove {area.Width / 2} {area.Bottom - 10} sleep 0.3 click 3");
                Bar.WaitFor(() => bar.OnUi(() => bar.Form.ContextMenuStrip.Visible));
                Assert.Equal(new[] { Settings.Default.ContextMenuExitText }, bar.OnUi(() => bar.Form.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()));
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
    }
}
