using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// The customisable UI text and surface colours, read from a brand file of
    /// plain `key=value` lines (the property names below, case-insensitive;
    /// colours as `#RRGGBB`).
    /// </summary>
    internal sealed class UiPack
    {
        public string TitlePrimary { get; set; } = "Revit";

        public string TitleAccent { get; set; } = "Addon";

        public string UpdateRequiredHeading { get; set; } = "Update required";

        public string UpdateRequiredMessage { get; set; } =
            "This version is no longer supported. Install the update to keep using the add-in.";

        public string UpdateAvailableHeading { get; set; } = "Update available";

        public string UpdateAvailableMessage { get; set; } =
            "A newer version is ready to install.";

        public Color SurfaceColor { get; set; } = Color.White;

        public Color TextColor { get; set; } = Color.FromArgb(0x20, 0x20, 0x20);

        public Color AccentColor { get; set; } = Color.FromArgb(0x00, 0x78, 0xD4);

        /// <summary>
        /// Reads the brand file over the defaults. A missing or unreadable file
        /// leaves the defaults in place; the brand is never a reason not to update.
        /// </summary>
        public void LoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read the brand file, keeping the default look: " + ex.Message);
                return;
            }

            foreach (var line in lines)
            {
                var split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }
                var value = line.Substring(split + 1).Trim();
                switch (line.Substring(0, split).Trim().ToLowerInvariant())
                {
                    case "titleprimary":           TitlePrimary = value; break;
                    case "titleaccent":            TitleAccent = value; break;
                    case "updaterequiredheading":  UpdateRequiredHeading = value; break;
                    case "updaterequiredmessage":  UpdateRequiredMessage = value; break;
                    case "updateavailableheading": UpdateAvailableHeading = value; break;
                    case "updateavailablemessage": UpdateAvailableMessage = value; break;
                    case "surfacecolor":           SurfaceColor = ReadColor(value, SurfaceColor); break;
                    case "textcolor":              TextColor = ReadColor(value, TextColor); break;
                    case "accentcolor":            AccentColor = ReadColor(value, AccentColor); break;
                }
            }
        }

        private static Color ReadColor(string value, Color current)
        {
            int rgb;
            if (value.Length == 7 && value[0] == '#'
                && int.TryParse(value.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
            {
                return Color.FromArgb(0xFF, Color.FromArgb(rgb));
            }

            Log.Warn("Brand file colour '" + value + "' is not #RRGGBB, skipping it.");
            return current;
        }
    }
}
