using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the stand-ins of stubs/ once for the test run (stubs/start.sh) and stops them at exit.</summary>
    public static class Stubs
    {
        public static readonly string Root = FindRoot();
        public static readonly string Run = Path.Combine(Path.GetTempPath(), "stubs-" + Process.GetCurrentProcess().Id);
        public static string DevicePort { get { Start(); return Path.Combine(Run, "pax-pos"); } }
        // ports from the process id, so that test runs side by side don't meet; below Linux's ephemeral
        // range (32768-), so they never take vpcd's 35963/35964 (stubs/pcsc.sh)
        public static readonly int BasePort = 20000 + Process.GetCurrentProcess().Id % 1500 * 8;
        public static int HostPort { get { Start(); return BasePort; } }
        public static int HostTlsPort { get { Start(); return BasePort + 1; } }
        public static int WebPort { get { Start(); return BasePort + 7; } }
        private static bool started;

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Payment.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string Script(string script, string args = "", params string[] env)
        {
            var psi = new ProcessStartInfo("bash", Path.Combine(Root, "stubs", script) + " " + args)
            { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["RUN"] = Run;
            psi.EnvironmentVariables["CARDHOST_PORT"] = BasePort.ToString();
            psi.EnvironmentVariables["WEB_PORT"] = (BasePort + 7).ToString();   // WebPort
            foreach (string e in env) psi.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static void Start()
        {
            lock (Run)
            {
                if (started) return;
                started = true;
                // the test host may be ended without ProcessExit: stop what runs of ended test hosts left
                foreach (string dir in Directory.GetDirectories(Path.GetTempPath(), "stubs-*"))
                    if (!Directory.Exists("/proc/" + dir.Substring(dir.LastIndexOf('-') + 1)))
                    {
                        Script("start.sh", "stop", "RUN=" + dir);
                        Directory.Delete(dir, true);
                    }
                Script("start.sh");
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Script("start.sh", "stop");
            }
        }

        /// <summary>Presents a card of stubs/data/cards.json to the terminal ("none": no card); null resets the terminal's state.</summary>
        public static void Terminal(string pan)
        {
            Start();
            if (pan == null) { File.Delete(Path.Combine(Run, "pax-state.json")); File.Delete(Path.Combine(Run, "pax-logon")); }
            File.WriteAllText(Path.Combine(Run, "pax-card"), pan ?? "4111111111111111");
        }
    }
}
