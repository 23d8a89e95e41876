using System;
using System.Collections.Generic;
using System.Text;

namespace RevitAddonUpdater.Core
{
    /// <summary>
    /// The launcher's command line as one typed record.
    ///
    /// The launcher passes both the domain (`--product`, `--current`, `--latest`,
    /// `--url`, `--required`) and the customisation (`--title-primary`, ...).
    /// </summary>
    internal sealed class Options
    {
        /// <summary>Parses argv once, falling back to the brand file for anything omitted.</summary>
        public static Options Parse(string[] args)
        {
            var options = new Options();
            string uiFile = null;
            string titlePrimary = null, titleAccent = null;
            string requiredHeading = null, requiredBody = null, optionalHeading = null, optionalBody = null;

            for (var i = 0; i < args.Length; i++)
            {
                // Switch names match case-insensitively, and their values keep their case.
                // Unrecognised arguments are ignored.
                switch (args[i].ToLowerInvariant())
                {
                    // Product keeps its default when the switch has no value. The other valued
                    // switches become null in that case.
                    case "--product":          options.Product = Next(args, ref i) ?? options.Product; break;
                    case "--current":          options.CurrentVersion = Next(args, ref i); break;
                    case "--latest":           options.LatestVersion = Next(args, ref i); break;
                    case "--url":              options.Url = Next(args, ref i); break;
                    // These switches take no value, so the next argument is parsed as a switch of
                    // its own.
                    case "--required":         options.IsRequired = true; break;
                    case "--hosted":           options.Hosted = true; break;
                    case "--title-primary":    titlePrimary = Next(args, ref i); break;
                    case "--title-accent":     titleAccent = Next(args, ref i); break;
                    case "--required-heading": requiredHeading = Next(args, ref i); break;
                    case "--required-body":    requiredBody = Next(args, ref i); break;
                    case "--optional-heading": optionalHeading = Next(args, ref i); break;
                    case "--optional-body":    optionalBody = Next(args, ref i); break;
                    case "--ui-file":          uiFile = Next(args, ref i); break;
                }
            }

            // The UI pack is loaded before the overrides below, so explicit arguments overwrite
            // its text.
            options.Ui.LoadFile(uiFile);

            // An explicit, non-blank argument wins and is written through to the UI
            // pack; an omitted or blank one takes the UI pack's text.
            Apply(titlePrimary, (v) => { options.TitlePrimary = v; options.Ui.TitlePrimary = v; });
            Apply(titleAccent, (v) => { options.TitleAccent = v; options.Ui.TitleAccent = v; });
            Apply(requiredHeading, (v) => { options.RequiredHeading = v; options.Ui.UpdateRequiredHeading = v; });
            Apply(requiredBody, (v) => { options.RequiredBody = v; options.Ui.UpdateRequiredMessage = v; });
            Apply(optionalHeading, (v) => { options.OptionalHeading = v; options.Ui.UpdateAvailableHeading = v; });
            Apply(optionalBody, (v) => { options.OptionalBody = v; options.Ui.UpdateAvailableMessage = v; });

            // The test is on the raw argument. An omitted or blank argument takes the UI pack's
            // text, replacing the property's built-in default.
            if (string.IsNullOrWhiteSpace(titlePrimary)) options.TitlePrimary = options.Ui.TitlePrimary;
            if (string.IsNullOrWhiteSpace(titleAccent)) options.TitleAccent = options.Ui.TitleAccent;
            if (string.IsNullOrWhiteSpace(requiredHeading)) options.RequiredHeading = options.Ui.UpdateRequiredHeading;
            if (string.IsNullOrWhiteSpace(requiredBody)) options.RequiredBody = options.Ui.UpdateRequiredMessage;
            if (string.IsNullOrWhiteSpace(optionalHeading)) options.OptionalHeading = options.Ui.UpdateAvailableHeading;
            if (string.IsNullOrWhiteSpace(optionalBody)) options.OptionalBody = options.Ui.UpdateAvailableMessage;

            return options;
        }

        /// <summary>Applies an argument only when it is present and not blank.</summary>
        private static void Apply(string value, Action<string> set)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                set(value);
            }
        }

        /// <summary>The product name, as the launcher knows it.</summary>
        public string Product { get; private set; } = "Revit Addon";

        /// <summary>The customisable wordmark, first part.</summary>
        public string TitlePrimary { get; private set; } = "Revit";

        /// <summary>The customisable wordmark, accent part.</summary>
        public string TitleAccent { get; private set; } = "Addon";

        /// <summary>Heading shown above a required update's message.</summary>
        public string RequiredHeading { get; private set; } = "Update required";

        /// <summary>Body shown for a required update.</summary>
        public string RequiredBody { get; private set; } =
            "This version is no longer supported. Install the update to keep using the add-in.";

        /// <summary>Heading shown above an optional update's message.</summary>
        public string OptionalHeading { get; private set; } = "Update available";

        /// <summary>Body shown for an optional update.</summary>
        public string OptionalBody { get; private set; } =
            "A newer version is ready to install.";

        /// <summary>The customisable UI text and surface colours.</summary>
        public UiPack Ui { get; } = new UiPack();

        /// <summary>The installed version, or null when the launcher omitted it.</summary>
        public string CurrentVersion { get; private set; }

        /// <summary>The newest version, or null when the launcher omitted it.</summary>
        public string LatestVersion { get; private set; }

        /// <summary>The installer URL, exactly as the launcher gave it.</summary>
        public string Url { get; private set; }

        /// <summary>Set when the feed marked this version as no longer supported.</summary>
        public bool IsRequired { get; private set; }

        /// <summary>Set by the `--hosted` switch.</summary>
        public bool Hosted { get; private set; }

        /// <summary>True when <see cref="Url"/> looks like something a web request can use.</summary>
        public bool CanDownload
        {
            get
            {
                Uri uri;
                // Only absolute http or https URLs qualify, so relative paths and other schemes
                // such as file: are refused.
                return !string.IsNullOrWhiteSpace(Url)
                       && Uri.TryCreate(Url, UriKind.Absolute, out uri)
                       && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
            }
        }

        private static string Next(string[] args, ref int i)
        {
            // This consumes the next argument whatever it is, e.g. "--url --required" sets Url to
            // "--required". When the switch is last, it returns null without advancing.
            return i + 1 < args.Length ? args[++i] : null;
        }

        /// <summary>
        /// Rebuilds an argument string, quoting every argument and escaping
        /// embedded quotes. An argument ending in a backslash does not survive
        /// the round trip.
        /// </summary>
        public static string Join(IEnumerable<string> args)
        {
            var sb = new StringBuilder();
            foreach (var arg in args)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                // Each argument is quoted with its inner quotes escaped, e.g. He said "hi" becomes
                // "He said \"hi\"".
                sb.Append('"').Append(arg.Replace("\"", "\\\"")).Append('"');
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            // Only whether a URL is set is written out, never the URL itself.
            return "product='" + Product + "' title='" + TitlePrimary + " " + TitleAccent +
                   "' current='" + CurrentVersion + "' latest='" + LatestVersion + "' " +
                   string.Format("required={0} hosted={1} url={2}",
                       IsRequired, Hosted, string.IsNullOrWhiteSpace(Url) ? "(none)" : "(set)");
        }
    }
}
