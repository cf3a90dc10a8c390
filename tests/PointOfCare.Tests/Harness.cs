using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PointOfCare.Tests
{
    /// <summary>
    /// The REST server stand-in, run as its own process on a free 127.0.0.1 port with a copy of its data.
    /// </summary>
    public sealed class ServerStandIn : IDisposable
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private Process process;
        private int queuedFrom;
        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "poc-server-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public string Address => "http://127.0.0.1:" + Port;

        /// <param name="prepare">changes the copied data folder before the server starts</param>
        public ServerStandIn(Action<string> prepare = null)
        {
            var source = Path.Combine(BaseDir, "data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = DataDirectory + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            prepare?.Invoke(DataDirectory);
            Port = FreePort();
            Start();
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDir, "PocServer.exe") + "\" " + Port + " \"" + DataDirectory + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.BeginOutputReadLine();
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The server stand-in did not start");
        }

        /// <summary>Queues the tasks for the device's next poll (tasks.json, which the server reads then).</summary>
        public void Queue(params string[] tasks)
        {
            queuedFrom = (int?)State()?["NextTaskId"] ?? 0;
            File.WriteAllText(Path.Combine(DataDirectory, "tasks.json"), new JArray(tasks).ToString());
        }

        /// <summary>The server's last task of this name since the last Queue, once it has the status.</summary>
        public JToken WaitForTask(string name, string status, int seconds = 60)
        {
            JToken task = null;
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(300))
            {
                task = State()?["Devices"].SelectMany(d => d["Tasks"]).LastOrDefault(t => (string)t["taskEnum"] == name && (int)t["taskId"] >= queuedFrom);
                if ((string)task?["status"] == status)
                {
                    return task;
                }
            }
            throw new TimeoutException(name + " is not " + status + ": " + task);
        }

        /// <summary>The changes the server received (one file each) that contain the text.</summary>
        public string[] Received(string text)
        {
            var dir = Path.Combine(DataDirectory, "uploads");
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*transaction.json", SearchOption.AllDirectories).Select(File.ReadAllText).Where(t => t.Contains(text)).ToArray() : new string[0];
        }

        private JObject State()
        {
            try
            {
                return JObject.Parse(File.ReadAllText(Path.Combine(DataDirectory, "state.json")));
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                // not written yet, or being written
                return null;
            }
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The app as a user runs it: the Android host stand-in starts the activity with its data under a
    /// temporary HOME, and each line is one call of the page or one device event.
    /// </summary>
    public sealed class HostedApp : IDisposable
    {
        private readonly Process host;
        private readonly StringBuilder output = new StringBuilder();
        private int next;
        public readonly string Home;
        public string DataDirectory => Path.Combine(Home, "BravoTro", "Mobile");

        public HostedApp(string home = null)
        {
            Home = home ?? Path.Combine(Path.GetTempPath(), "poc-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AndroidHost.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = Home;
            host = Process.Start(info);
            host.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); Monitor.PulseAll(output); } };
            host.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Sends a device event or a line whose reply is not awaited.</summary>
        public void Send(string line)
        {
            host.StandardInput.WriteLine(line);
        }

        /// <summary>Sends a call of the page (GET, POST, PUT, DELETE, LOGOUT, EXIT) and waits for its reply.</summary>
        public Reply Call(string line)
        {
            var id = (++next).ToString();
            Send(line);
            var m = WaitFor("HW\\.Comm\\.request\\.response\\( \"" + id + "\" , (true|false), \"([^\"]*)\"\\);");
            return new Reply(m.Groups[1].Value == "true", Uri.UnescapeDataString(m.Groups[2].Value));
        }

        /// <summary>Waits until the output matches the pattern (and fails the test when it does not in time).</summary>
        public Match WaitFor(string pattern, int seconds = 90)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            lock (output)
            {
                while (true)
                {
                    var m = Regex.Match(output.ToString(), pattern);
                    if (m.Success)
                    {
                        return m;
                    }
                    if (DateTime.UtcNow > until || host.HasExited)
                    {
                        throw new TimeoutException("No " + pattern + " in:\n" + output);
                    }
                    Monitor.Wait(output, 1000);
                }
            }
        }

        public Reply Login(ServerStandIn server, string user = "nurse", string password = "nurse123", string extra = "")
        {
            return Call("POST login {\"status\":\"success\",\"data\":{\"userName\":\"" + user + "\",\"password\":\"" + password
                + "\",\"server\":\"" + server.Address + "\",\"viewsDirectory\":\"\"" + extra + "}}");
        }

        public void Dispose()
        {
            if (!host.HasExited)
            {
                try { host.StandardInput.Close(); } catch (IOException) { }
                if (!host.WaitForExit(20000))
                {
                    host.Kill();
                }
            }
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }

    public sealed class Reply
    {
        public readonly bool Ok;
        public readonly string Text;

        public Reply(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public JObject Json => JObject.Parse(Text);

        public override string ToString() => Ok + " " + Text;
    }
}
