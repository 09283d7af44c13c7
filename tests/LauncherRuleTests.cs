using System;
using System.IO;
using LannoVia;
using Xunit;

namespace Tests
{
    // The rules under the launcher's jobs.
    public class LauncherRuleTests : TestBase
    {
        [Fact]
        public void DisplayLabelsParseAndCompare()
        {
            int w, h;
            Assert.True(Display.TryParse(" 1280 x 720 ", out w, out h));
            Assert.Equal(1280, w);
            Assert.Equal(720, h);
            Assert.True(Display.TryParse("1920x1080", out w, out h));
            Assert.False(Display.TryParse("1280 x", out w, out h));
            Assert.False(Display.TryParse("0 x 720", out w, out h));
            Assert.False(Display.TryParse(null, out w, out h));
            Assert.True(Display.SameSize("1280x720", "1280 x 720"));
            Assert.False(Display.SameSize("1280 x 720", "1280 x 800"));
            Assert.False(Display.SameSize("full", "full"));
        }

        [Fact]
        public void WindowSizesFitTheScreen()
        {
            System.Drawing.Size screen = Display.PhysicalScreen();
            Assert.NotEmpty(Display.WindowSizes());
            foreach (string label in Display.WindowSizes())
            {
                int w, h;
                Assert.True(Display.TryParse(label, out w, out h));
                Assert.True(w <= screen.Width && h <= screen.Height, label);
            }
        }

        [Fact]
        public void DisplaySettingsAreSavedWhereTheClientReadsThem()
        {
            Assert.Null(Display.SavedSize());
            Display.Apply(1366, 768);
            Assert.Equal("1366 x 768", Display.SavedSize());
            Assert.Equal("1366 x 768", File.ReadAllText(Path.Combine(Paths.Root, "FinalClient", "window_size.txt")));
            Display.SetFullScreen(true);
            Assert.True(File.Exists(Paths.FullScreenFlag));
            Display.SetFullScreen(false);
            Assert.False(File.Exists(Paths.FullScreenFlag));
        }

        [Fact]
        public void RememberedPasswordIsProtectedAndForgotten()
        {
            Assert.Null(CredentialStore.Load());
            CredentialStore.Save("somchai", "dragon99");
            string file = Path.Combine(Temp, "user", "LannoViaClient", "account.dat");
            Assert.DoesNotContain("dragon99", File.ReadAllText(file));
            Credential c = CredentialStore.Load();
            Assert.Equal("somchai", c.Account);
            Assert.Equal("dragon99", c.Password);
            CredentialStore.Forget();
            Assert.Null(CredentialStore.Load());
            // A damaged file reads as nothing remembered.
            File.WriteAllText(file, "somchai\nnot base64");
            Assert.Null(CredentialStore.Load());
        }

        [Fact]
        public void ShortPathIsNeededOnlyOutsideAscii()
        {
            Assert.False(ShortPath.Needed("/games/LannoVia"));
            Assert.True(ShortPath.Needed("/เกม/LannoVia"));
        }

        [Fact]
        public void LogLinesHideTheServer()
        {
            Assert.Equal("POST http://<server>/api/pin", Paths.Hide("POST " + PinApi.Url));
        }
    }
}
