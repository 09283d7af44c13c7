using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LannoVia
{
    /// <summary>
    /// The game's display settings. Sizes are shown as labels like "1280 x 720".
    /// </summary>
    internal static class Display
    {
        /// <summary>
        /// Keep this list in ascending order, because WindowSizes returns sizes in this order.
        /// </summary>
        private static readonly Size[] Sizes = {
            new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 800), new Size(1366, 768),
            new Size(1440, 900), new Size(1600, 900), new Size(1680, 1050), new Size(1920, 1080), new Size(2560, 1440), new Size(3840, 2160)
        };

        // The window size the client reads, as "width x height".
        private static string SettingsFile { get { return Path.Combine(Paths.Root, "FinalClient", "window_size.txt"); } }

        public static string Label(int w, int h) { return w + " x " + h; }

        public static bool TryParse(string label, out int w, out int h)
        {
            w = h = 0;
            // Spaces around the numbers are allowed, and x, X or × separate them. Null is treated
            // as empty and fails. At most five digits per side means int.Parse cannot overflow.
            Match m = Regex.Match(label ?? "", @"^\s*([0-9]{1,5})\s*[xX×]\s*([0-9]{1,5})\s*$");
            if (!m.Success) return false;
            w = int.Parse(m.Groups[1].Value);
            h = int.Parse(m.Groups[2].Value);
            // A zero side gives false, even though w and h still hold the parsed numbers.
            return w > 0 && h > 0;
        }

        public static bool SameSize(string a, string b)
        {
            int aw, ah, bw, bh;
            // "1280x720" and " 1280 X 720 " count as the same size. A label that does not parse
            // matches nothing, not even itself.
            return TryParse(a, out aw, out ah) && TryParse(b, out bw, out bh) && aw == bw && ah == bh;
        }

        public static Size PhysicalScreen()
        {
            return Screen.PrimaryScreen.Bounds.Size;
        }

        /// <summary>
        /// The common window sizes that fit the main screen, smallest first.
        /// </summary>
        public static List<string> WindowSizes()
        {
            Size screen = PhysicalScreen();
            List<string> sizes = new List<string>();
            foreach (Size s in Sizes)
                if (s.Width <= screen.Width && s.Height <= screen.Height) sizes.Add(Label(s.Width, s.Height));
            return sizes;
        }

        /// <summary>
        /// The window size saved by Apply, or null when none is saved.
        /// </summary>
        public static string SavedSize()
        {
            try
            {
                int w, h;
                // The saved text goes back through Label, so "1280x720" in the file comes back as
                // "1280 x 720". Any read error counts as no saved size.
                if (File.Exists(SettingsFile) && TryParse(File.ReadAllText(SettingsFile), out w, out h)) return Label(w, h);
            }
            catch {}
            return null;
        }

        public static void SetFullScreen(bool on)
        {
            if (on)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.FullScreenFlag));
                // The flag file is empty. Only whether it exists matters.
                File.WriteAllText(Paths.FullScreenFlag, "");
            }
            else if (File.Exists(Paths.FullScreenFlag)) File.Delete(Paths.FullScreenFlag);
        }

        public static void Apply(int w, int h)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // w and h are written as given, with no check against Sizes or the screen.
            File.WriteAllText(SettingsFile, Label(w, h));
        }
    }
}
