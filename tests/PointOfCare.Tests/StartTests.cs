using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PocApplication;
using Xunit;

namespace PointOfCare.Tests
{
    /// <summary>
    /// The start: the Android host stand-in launches the app (007) with its data under a temporary
    /// HOME and plays the page from standard input.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void HostStartsTheActivityOnTheLoginPageAndThePageGetsReplies()
        {
            string home = Path.Combine(Path.GetTempPath(), "poc-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var output = new StringBuilder();
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AndroidHost.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = home;
            using (var host = Process.Start(info))
            {
                host.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                host.BeginOutputReadLine();
                host.StandardInput.WriteLine("GET version");
                host.StandardInput.WriteLine("GET nosuchresource");
                host.StandardInput.WriteLine("EXIT");
                host.StandardInput.Close();
                bool exited = host.WaitForExit(120000);
                if (!exited) host.Kill();
                host.WaitForExit();
                Assert.True(exited, output.ToString());
                Assert.Equal(0, host.ExitCode);
            }
            string log = output.ToString();
            Assert.Matches("(?s)Application created.*Application started.*Application resumed", log);
            Assert.Contains("Load finished: file:///" + home + "/BravoTro/Mobile/Html/login.html", log);
            Assert.DoesNotContain("WebView error", log);

            JObject version = Reply(log, "1", true);
            Assert.Equal("success", (string)version["status"]);
            Assert.Equal(VersionInfo.Version, (string)version["data"]);

            JObject error = Reply(log, "2", false);
            Assert.Equal("error", (string)error["status"]);
            Assert.Contains("nosuchresource", (string)error["message"]);
            Directory.Delete(home, true);
        }

        private static JObject Reply(string log, string id, bool ok)
        {
            Match m = Regex.Match(log, "HW\\.Comm\\.request\\.response\\( \"" + id + "\" , " + (ok ? "true" : "false") + ", \"([^\"]*)\"\\);");
            Assert.True(m.Success, log);
            return JObject.Parse(Uri.UnescapeDataString(m.Groups[1].Value));
        }
    }
}
