using System;
using System.Windows.Forms;

namespace Valrolio
{
    static class Program
    {
        /// <summary>
        /// "-supportbundle" builds the support bundle without the tray and ends. Otherwise the
        /// arguments are the config path and the agent type. Config's monitor thread would keep the
        /// process alive, so it is stopped either way.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-supportbundle")
            {
                new ValrolioSysTray(false, Constants.NO_CONFIG_PATH_AVAILABLE, null).CreateSupportFileCommandLine();
            }
            else
            {
                string configPath = args.Length > 0 ? args[0] : Constants.NO_CONFIG_PATH_AVAILABLE;
                string agentType = args.Length > 1 ? args[1] : null;
                // Set here as well as in OnLoad: changed in OnLoad, it re-creates the window while
                // Mono is still creating it, and Mono leaves a dead first copy on the screen.
                ValrolioSysTray tray = new ValrolioSysTray(true, configPath, agentType);
                tray.ShowInTaskbar = false;
                Application.Run(tray);
            }
            Config.Instance.Cleanup();
        }
    }
}
