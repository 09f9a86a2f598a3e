/*
 * Opens an xmessage window titled "Proxy Test" for each test and finds its ID with xdotool. It
 * then checks that the proxy's REQFORWINHANDLE command and StringTransformer resolve titles, class
 * names and handle text to that ID, or to empty or zero.
 */
namespace Automation.ProxyServer.Tests
{
    using System;
    using System.Diagnostics;
    using Common;
    using Xunit;

    /// <summary>
    /// Runs under an X display (xvfb-run) with a window opened by xmessage.
    /// </summary>
    [Collection("proxy")]
    public class WindowHandleTests : IDisposable
    {
        private readonly Process window = Process.Start("xmessage", "-title \"Proxy Test\" hello");
        private readonly string id;

        public WindowHandleTests(ProxyFixture proxy)
        {
            // Polls for about 5 s until the window can be found. The ID is the text xdotool
            // prints.
            ProxyFixture.WaitFor(() => XDoTool("search --name \"^Proxy Test$\"").Length > 0);
            this.id = XDoTool("search --name \"^Proxy Test$\"");
        }

        private static string XDoTool(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                // Trimming drops the trailing newline, so the ID compares equal to the replies.
                return process.StandardOutput.ReadToEnd().Trim();
            }
        }

        [Fact]
        public void WindowHandleIsAnsweredForATitleOrAHandle()
        {
            Assert.NotEqual("", this.id);
            using (Client client = new Client())
            {
                Assert.Equal("REQFORWINHANDLE:" + this.id, client.Ask("REQFORWINHANDLE:Proxy Test"));
                Assert.Equal("REQFORWINHANDLE:" + this.id, client.Ask("REQFORWINHANDLE:" + this.id));
                // An unknown title is answered with the bare prefix.
                Assert.Equal("REQFORWINHANDLE:", client.Ask("REQFORWINHANDLE:No Such Window"));
            }
        }

        [Fact]
        public void RequestFormsNameExactlyOneWindow()
        {
            Assert.Equal(this.id, StringTransformer.FindWindowHandle("WindowTitle:Proxy Test"));
            Assert.Equal(this.id, StringTransformer.FindWindowHandle("ClassName:Xmessage;WindowTitle:Proxy Test"));
            Assert.Equal("", StringTransformer.FindWindowHandle("ClassName:XTerm;WindowTitle:Proxy Test"));
            // A partial title finds nothing, so the whole title must match, and a differing class
            // also gives "".
            Assert.Equal("", StringTransformer.FindWindowHandle("WindowTitle:Proxy"));
            Assert.Equal(this.id, StringTransformer.ParseWindowHandle(this.id).ToString());
            Assert.Equal(IntPtr.Zero, StringTransformer.ParseWindowHandle("Proxy Test"));
            // Numeric text that names no window also gives zero.
            Assert.Equal(IntPtr.Zero, StringTransformer.ParseWindowHandle("12345"));
        }

        public void Dispose()
        {
            // xUnit builds the class anew for each test, so each test's window is killed and
            // awaited here.
            this.window.Kill();
            this.window.WaitForExit();
        }
    }
}
