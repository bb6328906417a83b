using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TinyTaskbar.Tests
{
    /// <summary>
    /// The bar as Program starts it, on its own thread, with the windows and input a test gives it.
    /// </summary>
    public sealed class Bar : IDisposable
    {
        private readonly Thread thread = new Thread(Program.Main);
        private readonly List<Process> started = new List<Process>();
        public MainForm Form;

        public Bar(bool keepSavedOrder = false)
        {
            if (!keepSavedOrder)
            {
                new UserSettings().Reset();
            }
        }

        public Bar Start()
        {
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

        /// <summary>Opens an xterm and returns its X window id once it is shown.</summary>
        public int Window(string title, string windowClass = "CabinetWClass")
        {
            Run("xterm", $"-class {windowClass} -T \"{title}\"", wait: false);
            return int.Parse(Run("xdotool", $"search --sync --name \"^{title}$\""));
        }

        public string Run(string file, string arguments, bool wait = true)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = wait });
            started.Add(process);
            if (!wait)
            {
                return null;
            }
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        /// <summary>Moves the pointer to the middle of the control, then gives the xdotool commands.</summary>
        public void Mouse(Control control, string commands)
        {
            Point center = OnUi(() => control.PointToScreen(new Point(control.Width / 2, control.Height / 2)));
            Run("xdotool", $"mousemove {center.X} {center.Y} sleep 0.3 {commands}");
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

        /// <summary>Quits through the bar's menu, as a click in it does.</summary>
        public void Exit()
        {
            Form.Invoke((MethodInvoker)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form.ContextMenuStrip, new object[] { EventArgs.Empty })));
            Assert.True(thread.Join(10000));
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                Exit();
            }
            started.Where(process => !process.HasExited).ToList().ForEach(process => process.Kill());
        }
    }
}
