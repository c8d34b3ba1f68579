/*
 * Round-trips AppSettings through its settings file, and checks the fallback when that file holds
 * text that is not JSON. Each test class instance first calls TestProfile.Ensure, so the file
 * lands under the temporary profile folder and not the real one.
 */
using System.IO;
using Xunit;

namespace PrepareADUsers.Tests
{
    public class AppSettingsTests
    {
        public AppSettingsTests() => TestProfile.Ensure();

        [Fact]
        public void Save_ThenLoad_RestoresWindowAndOu()
        {
            new AppSettings
            {
                WindowTop = 10, WindowLeft = 20, WindowWidth = 800, WindowHeight = 600,
                SelectedOu = "OU=Schueler,DC=schule,DC=aps"
            }.Save();

            AppSettings loaded = AppSettings.Load();

            Assert.StartsWith(TestProfile.Folder, AppSettings.SettingsPath);
            Assert.Equal(new[] { 10.0, 20, 800, 600 },
                         new[] { loaded.WindowTop, loaded.WindowLeft, loaded.WindowWidth, loaded.WindowHeight });
            Assert.Equal("OU=Schueler,DC=schule,DC=aps", loaded.SelectedOu);
        }

        [Fact]
        public void Load_FileNotJson_GivesDefaults()
        {
            // The directory may not exist yet when this test runs first, and WriteAllText does not
            // create it.
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.SettingsPath));
            File.WriteAllText(AppSettings.SettingsPath, "kein JSON {");

            AppSettings loaded = AppSettings.Load();

            // Unparsable content yields defaults: NaN for all four window values and no OU.
            Assert.True(double.IsNaN(loaded.WindowTop) && double.IsNaN(loaded.WindowLeft)
                        && double.IsNaN(loaded.WindowWidth) && double.IsNaN(loaded.WindowHeight));
            Assert.Null(loaded.SelectedOu);
        }
    }
}
