using System;
using System.Windows.Forms;

namespace TinyTaskbar
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
