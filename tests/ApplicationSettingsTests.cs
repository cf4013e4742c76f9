using Elsavex.Application;
using System;
using System.IO;
using Xunit;

namespace Elsavex.Tests
{
    public class ApplicationSettingsTests
    {
        // Under Mono the LocalApplicationData folder follows XDG_DATA_HOME: each test gets a fresh one.
        public ApplicationSettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        [Fact]
        public void NoFileOrAnUnreadableOneGivesTheDefaultsTheFirstStartNeeds()
        {
            var settings = ApplicationSettings.Load();
            Assert.NotEqual(typeof(ApplicationSettings).Assembly.GetName().Version.ToString(), settings.ProgramVersion);
            Assert.Empty(settings.recentFiles);
            Assert.True(settings.WindowWidth > 0 && settings.WindowHeight > 0);

            Directory.CreateDirectory(ApplicationSettings.Folder);
            File.WriteAllText(Path.Combine(ApplicationSettings.Folder, "settings.xml"), "not xml");
            Assert.Empty(ApplicationSettings.Load().recentFiles);
        }

        [Fact]
        public void SavedPlacementSnapAndRecentFilesComeBack()
        {
            var settings = ApplicationSettings.Load();
            settings.WindowTop = 40;
            settings.WindowLeft = 50;
            settings.WindowWidth = 1234;
            settings.WindowHeight = 567;
            settings.WindowState = 1;
            settings.SnapEnabled = false;
            settings.ProgramVersion = "2.0.0.0";
            settings.recentFiles.Add("a.se1");
            settings.recentFiles.Add("b.se1");
            settings.Save();

            var loaded = ApplicationSettings.Load();
            Assert.Equal(new[] { 40.0, 50, 1234, 567 }, new[] { loaded.WindowTop, loaded.WindowLeft, loaded.WindowWidth, loaded.WindowHeight });
            Assert.Equal(1, loaded.WindowState);
            Assert.False(loaded.SnapEnabled);
            Assert.Equal("2.0.0.0", loaded.ProgramVersion);
            Assert.Equal(new[] { "a.se1", "b.se1" }, loaded.recentFiles);
        }
    }
}
