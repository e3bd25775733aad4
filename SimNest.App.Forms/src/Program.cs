/*
 * The start: loads the config with the token protected by DPAPI, opens the rolling log, and either
 * runs the self-check on the console (`self-check`), or starts the agent with the window shown, or
 * in the tray only (`--headless`, what autostart registers). The agent is disposed on exit so its
 * state is flushed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using SimNest.App.Windows;
using SimNest.Core.Agent;
using SimNest.Core.Config;
using SimNest.Core.Logging;

namespace SimNest.App.Forms
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var store = new ConfigStore(ConfigStore.DefaultConfigPath(), new DpapiProtector());
            AppConfig config = store.Load();
            var logger = new RollingFileLogger(config.LogDir, config.ParsedLogLevel);
            var serial = new SystemSerialPortFactory();
            var http = new HttpClient();

            if (args.Contains("self-check"))
            {
                // 只自检:不开窗口,不连 Hub / self-check only: no window, no Hub.
                using (var provider = ProviderFactory.Create(config, serial, logger, http))
                {
                    return SelfCheck.RunAsync(config, provider, Console.Out, CancellationToken.None).GetAwaiter().GetResult().ExitCode;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var agent = new ClientAgent(config, logger, null, serial, null, http))
            using (var form = new MainForm(agent, store, logger))
            {
                _ = agent.StartAsync(CancellationToken.None);
                if (args.Contains("--headless"))
                {
                    Application.Run();
                }
                else
                {
                    Application.Run(form);
                }
            }

            return 0;
        }
    }
}
