using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PaymentBridge.Tests
{
    // Starts the built PaymentBridge.exe under Mono, and the gateway stand-in, as start.sh does,
    // with tests/netstat in front of stubs/netstat.
    public sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Computed once, when the type is first used, so every process starts from the same
        /// repository root.
        /// </summary>
        static readonly string Root = FindRoot();
        readonly StringBuilder output = new StringBuilder(), gatewayOutput = new StringBuilder();
        Process program, gateway;
        public int GatewayPort { get; private set; }

        public Bridge() : this(true) { }

        internal Bridge(bool withGateway)
        {
            // The caller never receives an object when the constructor throws, so whatever already
            // started has to be killed here before rethrowing.
            try { StartAll(withGateway); } catch { Dispose(); throw; }
        }

        void StartAll(bool withGateway)
        {
            if (withGateway)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                GatewayPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                gateway = Start(Path.Combine(Root, "stubs", "AllthatpayClient"), GatewayPort.ToString(), gatewayOutput);
                // The gateway must be listening before the program starts; the status test expects
                // the program to report it connected on exactly this port.
                WaitFor(() => GatewayOutput.Contains("listening"));
            }
            program = Start("mono", Path.Combine(Root, "src", "bin", "Debug", "net48", "PaymentBridge.exe"), output);
            // A log line alone does not prove the HTTP listener is up, so startup also waits for
            // the status endpoint to answer.
            WaitFor(() => Output.Contains("DLL Connect") && Answers());
        }

        /// <summary>
        /// The lock matches the one in the output handlers, which append from reader threads while
        /// tests read.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }
        public string GatewayOutput { get { lock (gatewayOutput) return gatewayOutput.ToString(); } }
        public bool Exited(int milliseconds) => program.WaitForExit(milliseconds);

        /// <summary>
        /// A null body sends a GET; any body is sent as a POST with a JSON content type. The reply
        /// is always parsed as a JSON object.
        /// </summary>
        public static Dictionary<string, object> Call(string path, string body = null, string origin = null)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (origin != null) web.Headers["Origin"] = origin;
                string url = "http://localhost:7779" + path;
                string reply = body == null ? web.DownloadString(url) : web.UploadString(url, body);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
            }
        }

        public static bool Answers()
        {
            // Only a WebException counts as no answer; a reply that is not JSON still throws.
            try { return Call("/api/status") != null; } catch (WebException) { return false; }
        }

        /// <summary>
        /// Polls every 100 ms, about 300 checks at the default 30 s. On timeout the exception
        /// carries both logs, so a failed wait shows what each process printed.
        /// </summary>
        public void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("program output:\n" + Output + "\ngateway output:\n" + GatewayOutput);
                Thread.Sleep(100);
            }
        }

        public static string Shell(string command)
        {
            // Inner double quotes are escaped so the whole command stays one sh argument: a"b
            // becomes -c "a\"b". Only stdout is captured.
            var info = new ProcessStartInfo("sh", "-c \"" + command.Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var shell = Process.Start(info))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // shell forever.
                string text = shell.StandardOutput.ReadToEnd();
                shell.WaitForExit();
                return text;
            }
        }

        static Process Start(string file, string arguments, StringBuilder sink)
        {
            var info = new ProcessStartInfo(file, arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            string stubs = Path.Combine(Root, "stubs");
            // tests comes first so tests/netstat shadows stubs/netstat, and stubs comes before the
            // inherited PATH. Native libraries are then looked up in stubs.
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "tests") + ":" + stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
            var process = new Process { StartInfo = info };
            // One handler serves both streams. A null Data marks the end of a stream and is
            // skipped.
            DataReceivedEventHandler append = (s, e) => { if (e.Data != null) lock (sink) sink.AppendLine(e.Data); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            // Asynchronous reading can only begin after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // Either field is null when startup failed early or no gateway was asked for.
            foreach (var process in new[] { program, gateway })
            {
                if (process == null) continue;
                if (!process.HasExited) process.Kill();
                // Waiting ensures the process is gone before another test starts a new one on the
                // same ports.
                process.WaitForExit();
            }
        }
    }
}
