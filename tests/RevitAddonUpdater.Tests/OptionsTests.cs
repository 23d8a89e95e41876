using System.Drawing;
using System.IO;
using RevitAddonUpdater.Core;
using Xunit;

namespace RevitAddonUpdater.Tests
{
    public sealed class OptionsTests
    {
        [Fact]
        public void ExplicitArgumentWinsAndTheBrandFileFillsTheRest()
        {
            var brand = Path.GetTempFileName();
            File.WriteAllLines(brand, new[]
            {
                "titleprimary=Acme",
                "TitleAccent=Tools",
                "",
                "UpdateAvailableHeading=New from Acme",
                "SurfaceColor=#102030",
                "AccentColor=teal",
                "Unknown=skipped",
            });

            var options = Options.Parse(new[] { "--ui-file", brand, "--title-primary", "Contoso" });
            File.Delete(brand);

            Assert.Equal("Contoso", options.TitlePrimary);
            Assert.Equal("Contoso", options.Ui.TitlePrimary);
            Assert.Equal("Tools", options.TitleAccent);
            Assert.Equal("New from Acme", options.OptionalHeading);
            Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30), options.Ui.SurfaceColor);
            Assert.Equal(new UiPack().AccentColor, options.Ui.AccentColor);
            WindowThread.Run(() =>
            {
                using (var window = new UpdateForm(options))
                {
                    Assert.Equal(options.Ui.SurfaceColor, window.BackColor);
                }
            });
        }

        [Fact]
        public void MissingBrandFileKeepsTheDefaults()
        {
            var options = Options.Parse(new[] { "--ui-file", Path.Combine(Path.GetTempPath(), "no-such-brand.txt") });

            Assert.Equal("Revit", options.TitlePrimary);
            Assert.Equal("Update available", options.OptionalHeading);
            Assert.Equal(new UiPack().SurfaceColor, options.Ui.SurfaceColor);
        }
    }
}
