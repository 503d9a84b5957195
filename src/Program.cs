using System;
using System.Windows.Forms;

namespace LanmeLio.Charging
{
    internal static class Program
    {
        /// <summary>
        /// ChargingDoctor.exe checks this PC; ChargingDoctor.exe --demo [weak|loose|limit|missing]
        /// opens that demo example.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool demo = args.Length > 0 && args[0] == "--demo";
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow(demo, demo && args.Length > 1 ? args[1] : null));
        }
    }
}
