/*
 * Picks a mode from the command line: no argument or "run" starts the tray app, "host", "pair" and
 * "selftest" run subcommands, and anything else prints usage and returns 2. Tray mode holds a
 * session-wide mutex for a single instance, loads config and licence state, installs crash
 * handlers, starts the host link and engine, and then runs the message loop until the tray app
 * closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PhoneKvm
{
    static class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int processId);

        const int ATTACH_PARENT_PROCESS = -1;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                // A compiled Windows exe has no console, so a subcommand would
                // print nothing. Inherit the launching shell when there is one.
                Log.ConsoleAttached = AttachConsole(ATTACH_PARENT_PROCESS);
            }

            if (args.Length == 1 && args[0] == "selftest")
            {
                return SelfTest.Run();
            }

            if (args.Length == 1 && args[0] == "host")
            {
                // The finally flushes the log even if the subcommand throws.
                try { return HostProcess.Run(); } finally { Log.Flush(1000); }
            }

            // Only "pair" takes extra arguments, passed on without the first word; "host x" or
            // "selftest x" falls through to usage.
            if (args.Length >= 1 && args[0] == "pair")
            {
                try { return PairHelper.Run(args.Skip(1).ToArray()); } finally { Log.Flush(1000); }
            }

            if (args.Length == 0 || (args.Length == 1 && args[0] == "run"))
            {
                return RunTray();
            }

            Console.WriteLine("usage: PhoneKvm [run|host|pair|selftest]");
            return 2;
        }

        static int RunTray()
        {
            Log.Write("tray start v0.1 (test build) exe=" + Environment.ProcessPath);
            bool createdNew;

            // The mutex is requested as owned, and createdNew is false when another process in
            // this session already holds the Local name; the using keeps it held until RunTray
            // returns, including on the early returns.
            using (var single = new System.Threading.Mutex(true, @"Local\PhoneKvm", out createdNew))
            {
                if (!createdNew)
                {
                    Console.WriteLine("already running");
                    return 3;
                }

                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

                Config config = Config.Load();

                // A blank ActivationUrl leaves Licence with whatever value it already has.
                if (!string.IsNullOrWhiteSpace(config.ActivationUrl))
                {
                    Licence.ActivationUrl = config.ActivationUrl;
                }

                Licence.TrialStart();

                // CatchException sends UI-thread exceptions to the ThreadException handler below
                // instead of ending the process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                Application.ThreadException += (sender, e) =>
                {
                    // Logging and restoring gestures are wrapped so that a second failure cannot
                    // escape the handler, and the flush still runs afterwards.
                    try
                    {
                        Log.Write("ui thread exception: " + e.Exception?.ToString());
                        SystemGestures.RestoreNow(config);
                    }
                    catch
                    {
                    }

                    Log.Flush(1000);
                };
                // This covers exceptions on other threads, which ThreadException does not receive.
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                {
                    try
                    {
                        Log.Write("unhandled exception: " + (e.ExceptionObject as Exception)?.ToString());
                        SystemGestures.RestoreNow(config);
                    }
                    catch
                    {
                    }

                    Log.Flush(1000);
                };

                var host = new HostLink();

                // Returns 1 before the engine or tray exists if the host link cannot start.
                if (!host.Start())
                {
                    Log.Write("could not reach the bluetooth host");
                    Console.WriteLine("could not reach the bluetooth host");
                    Log.Flush(1000);
                    return 1;
                }

                var engine = new KvmEngine(host, config);
                engine.Start();

                using (var app = new TrayApp(host, engine, config))
                {
                    // Application.Run blocks until the tray app ends the message loop, and the app
                    // is then disposed.
                    Application.Run(app);
                }

                Log.Flush(1000);
                return 0;
            }
        }
    }
}
