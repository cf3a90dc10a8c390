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
            using (var app = new HostedApp())
            {
                var version = app.Call("GET version");
                Assert.True(version.Ok, version.Text);
                Assert.Equal(VersionInfo.Version, (string)version.Json["data"]);
                var error = app.Call("GET nosuchresource");
                Assert.False(error.Ok);
                Assert.Equal("error", (string)error.Json["status"]);
                Assert.Contains("nosuchresource", (string)error.Json["message"]);
                Assert.True(app.Call("EXIT").Ok);
                app.WaitFor("Application destroyed");
                Assert.Matches("(?s)Application created.*Application started.*Application resumed", app.Output);
                Assert.Contains("Load finished: file:///" + app.Home + "/BravoTro/Mobile/Html/login.html", app.Output);
                Assert.DoesNotContain("WebView error", app.Output);
            }
        }
    }
}
