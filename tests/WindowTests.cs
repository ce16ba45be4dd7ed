using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace JaldaNo.Tests
{
    // The window's jobs, played as the page would play them.
    public class WindowTests
    {
        [Fact]
        public void StartLoadsHomeAndKeepsTheWindowBounds()
        {
            string data = Page.Folder();
            string state = Path.Combine(Page.Folder(data, "jaldaNo"), "window.txt");
            // window.txt holds x, y, width, height and the window state, separated by commas.
            File.WriteAllText(state, "100,80,1100,700,normal");
            using (var page = new Page(data))
            {
                string arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                Assert.True(new FileInfo(Path.Combine(page.Dir, arch, "WebView2Loader.dll")).Length > 0);
                Assert.True(Directory.Exists(Path.Combine(page.Dir, "WebView2")));
                Assert.Equal(Program.Home, page.Core.Source);
                Assert.Equal(new Rectangle(100, 80, 1100, 700), page.Form.Bounds);
                page.Form.Bounds = new Rectangle(120, 90, 1200, 720);
            }
            // The bounds set just before the window closed are written back when it closes.
            Assert.Equal("120,90,1200,720,normal", File.ReadAllText(state));
        }

        [Fact]
        public void NavigationStaysOnOwnAndPaymentPages()
        {
            using (var page = new Page())
            {
                Assert.Contains("page https://app.zenviren.com/mix", page.Say("go https://app.zenviren.com/mix"));
                Assert.Contains("page https://www.paypal.com/pay", page.Say("go https://www.paypal.com/pay"));
                // notzenviren.com only ends with the home domain's text and has no dot before it,
                // so it is not an own host: the navigation is cancelled, nothing is shown, the
                // source stays on PayPal, and Explorer gets the address.
                Assert.Equal("", page.Say("go https://notzenviren.com/help"));
                Assert.Equal("https://www.paypal.com/pay", page.Core.Source);
                Assert.True(Page.Explorer("https://notzenviren.com/help"));
                Assert.Contains("popup https://checkout.stripe.com/x", page.Say("open https://checkout.stripe.com/x"));
                // A popup to a payment host is left unhandled and opens as a popup, while one to
                // any other host goes to Explorer.
                Assert.Equal("", page.Say("open https://example.org/"));
                Assert.True(Page.Explorer("https://example.org/"));
            }
        }

        [Fact]
        public void FailedLoadShowsTheOfflinePageUntilTryAgain()
        {
            using (var page = new Page())
            {
                string html = page.Say("fail https://zenviren.com/");
                Assert.Contains("No connection", html);
                // While the offline page is shown, the bridge does not answer.
                Assert.Equal("", page.Say("{\"id\":1,\"cmd\":\"hello\"}"));
                // The offline page's Try again link is taken from its HTML and then followed.
                string again = Regex.Match(html, "href='([^']*)'>Try again").Groups[1].Value;
                Assert.Contains("page " + Program.Home, page.Say("go " + again));
                Assert.Contains("\"re\":1", page.Say("{\"id\":1,\"cmd\":\"hello\"}"));
            }
        }

        [Fact]
        public void TitleFollowsThePage()
        {
            using (var page = new Page())
            {
                page.Say("title Night mix");
                Assert.Equal("Night mix", page.Form.Text);
                page.Say("title https://zenviren.com/");
                // A title that is the address itself gives the window its plain name.
                Assert.Equal("jaldaNo", page.Form.Text);
            }
        }

        [Fact]
        public void PermissionsAreGrantedToOwnPagesOnly()
        {
            using (var page = new Page())
            {
                Assert.Contains("permission Camera Allow", page.Say("ask Camera"));
                // Even the own site's page is not granted location, which stays at Default.
                Assert.Contains("permission Geolocation Default", page.Say("ask Geolocation"));
                page.Say("go https://checkout.stripe.com/");
                // On a payment page the same camera request is no longer allowed.
                Assert.Contains("permission Camera Default", page.Say("ask Camera"));
            }
        }

        [Fact]
        public void FullscreenFromF11ThePageAndTheCommand()
        {
            using (var page = new Page())
            {
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                keyDown.Invoke(page.Form, new object[] { new KeyEventArgs(Keys.F11) });
                Assert.Equal(FormBorderStyle.None, page.Form.FormBorderStyle);
                keyDown.Invoke(page.Form, new object[] { new KeyEventArgs(Keys.F11) });
                Assert.Equal(FormBorderStyle.Sizable, page.Form.FormBorderStyle);
                page.Say("fullscreen");
                Assert.Equal(FormBorderStyle.None, page.Form.FormBorderStyle);
                page.Say("fullscreen");
                Assert.Equal(FormBorderStyle.Sizable, page.Form.FormBorderStyle);
                // The fullscreen command replies with the new state, on, and the window turns
                // borderless.
                Assert.Equal(true, page.Ask("{\"id\":1,\"cmd\":\"fullscreen\"}")["on"]);
                Assert.Equal(FormBorderStyle.None, page.Form.FormBorderStyle);
            }
        }

        [Fact]
        public void ExitAndCloseCloseTheWindow()
        {
            using (var page = new Page())
            {
                page.Say("{\"id\":1,\"cmd\":\"exit\"}");
                Assert.True(page.Form.IsDisposed);
            }
            using (var page = new Page())
            {
                page.Say("close");
                Assert.True(page.Form.IsDisposed);
            }
        }
    }
}
