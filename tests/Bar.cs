using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TinyTaskbar.Tests
{
    /// <summary>
    /// The bar as Program starts it, on its own thread, with the windows and input a test gives it.
    /// tests/run gives each test a runner of its own.
    /// </summary>
    public sealed class Bar : IDisposable
    {
        private readonly Thread thread = new Thread(Program.Main);
        private readonly List<Process> started = new List<Process>();
        public MainForm Form;

        public Bar()
        {
            new UserSettings().Reset();
        }

        public Bar Start()
        {
            // A bar started while the processes of the test before it still end can hang under Mono.
            Thread.Sleep(2000);
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            WaitFor(() => (Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && Form.IsHandleCreated && Field("checkButtons") != null);
            return this;
        }

        public object Field(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public T OnUi<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        public Button[] Buttons()
        {
            return OnUi(() => Form.Controls.OfType<Button>().OrderBy(button => button.Left).ToArray());
        }

        public string[] Labels()
        {
            return OnUi(() => Buttons().Select(button => button.Controls[0].Text).ToArray());
        }

        /// <summary>
        /// Opens an xterm and returns its X window id once it is shown. The search keeps to the
        /// top-level windows: under Mono a label of the bar carries its text as a window name too.
        /// </summary>
        public int Window(string title, string windowClass = "CabinetWClass")
        {
            Launch("xterm", $"-class {windowClass} -T \"{title}\"");
            return int.Parse(Run("xdotool", $"search --sync --maxdepth 1 --onlyvisible --name \"^{title}$\""));
        }

        public Process Launch(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            started.Add(process);
            return process;
        }

        public string Run(string file, string arguments)
        {
            Process process = Launch(file, arguments);
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        /// <summary>Moves the pointer to (x, y) of the control, then gives the xdotool commands.</summary>
        public void Mouse(Control control, int x, int y, string commands)
        {
            Point point = OnUi(() => control.PointToScreen(new Point(x, y)));
            Run("xdotool", $"mousemove {point.X} {point.Y} sleep 0.3 {commands}");
        }

        /// <summary>Clicks the only item of the menu once it shows.</summary>
        public void ClickMenuItem(ContextMenuStrip menu)
        {
            WaitFor(() => OnUi(() => menu.Visible));
            Rectangle item = OnUi(() => menu.Items[0].Bounds);
            Mouse(menu, item.X + 20, item.Y + item.Height / 2, "click 1");
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Under Mono every process gets a button that reads "null" (README.md), and the sweep removes
        /// it: a sweep or process event still running when the bar closes, which Exit does not wait
        /// for, ends this runner. So a test quits the bar once the sweep has removed them.
        /// </summary>
        public void WaitForTheSweep()
        {
            WaitFor(() => !Labels().Contains("null"));
        }

        /// <summary>Quits through the bar's menu, as a click in it does.</summary>
        public void Exit()
        {
            WaitForTheSweep();
            Form.Invoke((MethodInvoker)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form.ContextMenuStrip, new object[] { EventArgs.Empty })));
            Assert.True(Ended());
        }

        public bool Ended()
        {
            return thread.Join(10000);
        }

        public void Dispose()
        {
            try
            {
                if (thread.IsAlive)
                {
                    Exit();
                }
            }
            finally
            {
                foreach (Process process in started.Where(process => !process.HasExited))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }
    }
}
