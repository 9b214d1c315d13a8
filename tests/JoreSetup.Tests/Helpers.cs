/*
 * Test support for the setup engine. Stubs finds the repository's stub download folder, makes
 * fresh temp targets and builds options with both shortcuts off. Reporter records step states and
 * connection events sent from the engine's worker thread. LoopbackServer serves the stub folder
 * over HTTP on a free loopback port; with cutFirst it drops the first answer for each zip halfway,
 * so the engine's resume path and countdown run against a real socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JoreSetup;
using Xunit;

// The installs share the user's Installed apps entry, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JoreSetup.Tests
{
    internal static class Stubs
    {
        /// <summary>The repository's stubs/download folder.</summary>
        public static string Download { get; } = FindDownload();

        private static string FindDownload()
        {
            // Walks up from the test binaries' folder to the first parent holding
            // stubs/download/setup.json, so the tests run from any build output folder.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "download", "setup.json")))
                    return Path.Combine(dir.FullName, "stubs", "download");
            throw new DirectoryNotFoundException("stubs/download");
        }

        public static string NewFolder()
        {
            // A new random folder under the temp path on each call, so installs never share a
            // target; the folders are left behind.
            string dir = Path.Combine(Path.GetTempPath(), "jore-setup-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Both shortcuts are off, so the tests write no links to the desktop or Start menu; the
        /// catalog address is left as SetupOptions sets it.
        /// </summary>
        public static SetupOptions Options(string target, string source) => new SetupOptions
        {
            TargetDirectory = target, SourceUrl = source, DesktopShortcut = false, StartMenuShortcut = false,
        };
    }

    /// <summary>Records what the engine reports, one line a call.</summary>
    internal sealed class Reporter : ISetupReporter
    {
        /// <summary>
        /// Only connection events land in Calls, as "lost attempt seconds" or "back".
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly Dictionary<StepId, StepState> Steps = new Dictionary<StepId, StepState>();
        /// <summary>
        /// Stays -1 until the engine first reports overall progress.
        /// </summary>
        public double LastOverall = -1;
        /// <summary>
        /// Called synchronously inside every ConnectionLost report.
        /// </summary>
        public Action? OnLost;

        public void Step(StepId id, StepState state, string detail, double? fraction, string? note = null)
        {
            // Calls doubles as the lock for both collections, since the engine reports from a
            // worker thread.
            lock (Calls) Steps[id] = state;
        }
        public void Overall(double fraction, TimeSpan? timeLeft) => LastOverall = fraction;
        public void ConnectionLost(int attempt, int secondsLeft, long keptBytes)
        {
            lock (Calls) Calls.Add($"lost {attempt} {secondsLeft}");
            OnLost?.Invoke();
        }
        public void ConnectionBack() { lock (Calls) Calls.Add("back"); }
        public void Log(string line) { }
    }

    /// <summary>
    /// Serves a folder on loopback. With cutFirst, the first answer for each file stops halfway
    /// through, as a dropped connection does; a Range request gets the rest.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> cut = new HashSet<string>();
        public readonly List<string> Ranges = new List<string>();
        public string Url { get; }

        public LoopbackServer(string folder, bool cutFirst = false)
        {
            // Binding port 0 gets a free port from the system; the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // Requests are answered one at a time on a background task; GetContext throws once
            // Dispose closes the listener, which ends the loop.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    // A failed answer, such as one to a client that hung up, is dropped without
                    // stopping the server.
                    try { Answer(context, folder, cutFirst); } catch { }
                }
            });
        }

        private void Answer(HttpListenerContext context, string folder, bool cutFirst)
        {
            var response = context.Response;
            string file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
            // A missing file gets a 404, which the HTTP status test expects.
            if (!File.Exists(file)) { response.StatusCode = 404; response.Close(); return; }
            byte[] data = File.ReadAllBytes(file);
            string? range = context.Request.Headers["Range"];
            int from = 0;
            if (range != null)
            {
                lock (Ranges) Ranges.Add(range);
                // Reads the start of an open-ended range such as bytes=1234-, the only form
                // FetchAsync sends.
                from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                response.StatusCode = 206;
                // For byte 1234 of a 5000-byte file this gives bytes 1234-4999/5000, with a body
                // of 3766 bytes.
                response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
            }
            response.ContentLength64 = data.Length - from;
            // HashSet.Add is true only the first time a file is seen, so only the first request
            // for each zip is cut, and setup.json is never cut.
            if (cutFirst && file.EndsWith(".zip") && cut.Add(file))
            {
                // Sends half of the announced length and then aborts, so the client sees a
                // connection that ends early.
                response.OutputStream.Write(data, 0, data.Length / 2);
                response.OutputStream.Flush();
                response.Abort();
                return;
            }
            response.OutputStream.Write(data, from, data.Length - from);
            response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
