/*
 * Checks two launcher rules. Every offered window size must parse and fit on the physical screen.
 * The remembered account must survive a save and load and be gone after Forget, and its file must
 * not hold the password as plain text.
 */
using System;
using System.IO;
using LannoVia;
using Xunit;

namespace Tests
{
    // The launcher's window sizes and its remembered account.
    public class LauncherRuleTests : TestBase
    {
        [Fact]
        public void WindowSizesFitTheScreen()
        {
            System.Drawing.Size screen = Display.PhysicalScreen();
            Assert.NotEmpty(Display.WindowSizes());
            foreach (string label in Display.WindowSizes())
            {
                int w, h;
                // Each label must parse back into a width and a height, as "800 x 600" does,
                // before it can be compared with the screen.
                Assert.True(Display.TryParse(label, out w, out h));
                Assert.True(w <= screen.Width && h <= screen.Height, label);
            }
        }

        [Fact]
        public void RememberedPasswordIsProtectedAndForgotten()
        {
            Assert.Null(CredentialStore.Load());
            CredentialStore.Save("somchai", "dragon99");
            // The store writes under the test's Temp folder, so these tests never touch a real
            // user's remembered account.
            string file = Path.Combine(Temp, "user", "LannoViaClient", "account.dat");
            // The file must not hold the password as plain text, yet Load must still return it
            // unchanged.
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
    }
}
