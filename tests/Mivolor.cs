/*
 * Starts mivolor.exe under mono with its own port as the argument, optionally with a LANG value.
 * It then waits until a POST to /ping gets any HTTP answer, trying up to 100 times at 100 ms
 * intervals. Post returns the response body, or the numeric status code as text when the server
 * answers with an error status. Dispose kills the process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>Runs mivolor.exe under Mono on a port and posts to it as a cash register does.</summary>
    public sealed class Mivolor : IDisposable
    {
        /// <summary>
        /// Interlocked.Increment gives each instance a distinct port, the first being BasePort + 3.
        /// </summary>
        private static int nextPort = Stubs.BasePort + 2;
        private readonly Process process;
        public readonly int Port;

        /// <param name="lang">the machine's locale (LANG), e.g. one that writes decimals with a comma</param>
        public Mivolor(string lang = null)
        {
            Port = Interlocked.Increment(ref nextPort);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mivolor.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + Port) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            if (lang != null) psi.EnvironmentVariables["LANG"] = lang;
            process = Process.Start(psi);
            for (int i = 0; i < 100; i++)
            {
                // Only failures without any HTTP response throw here. An error status returns its
                // code, which also ends the wait.
                try { Post("/ping", "x"); return; } catch (WebException) { Thread.Sleep(100); }
            }
        }

        public string Post(string path, string body, int timeoutMs = 120000)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            request.Method = "POST";
            request.Timeout = timeoutMs;
            request.KeepAlive = false;
            // Turned off so the body goes out with the headers instead of waiting for a 100
            // Continue reply.
            request.ServicePoint.Expect100Continue = false;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                return ((int)((HttpWebResponse)e.Response).StatusCode).ToString();
            }
        }

        public bool WaitForExit(int ms) { return process.WaitForExit(ms); }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
        }
    }
}
