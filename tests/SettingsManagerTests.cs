/*
 * Round-trips ALDLMSettings through SettingsManager in a new temporary folder. Loading before any
 * save gives -1. After SaveSettings, the loaded copy has the saved working folder, usage log flag,
 * Web API address and switch. The assembly attribute turns off parallel test runs for the whole
 * test assembly, since tests share files such as the default Settings.xml and the hosted engine.
 */
using System.IO;
using AlnoVex.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseServer.Tests
{
    public class SettingsManagerTests
    {
        [Fact]
        public void SavedSettingsLoadBack_MissingFileGivesStatusMinus1()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var manager = new SettingsManager { CurrentFolder = folder };
            int status; string errMsg;

            manager.LoadSettings(out status, out errMsg);
            Assert.Equal(-1, status);

            var settings = new ALDLMSettings { WorkingFolder = "/srv/lm", StoreUsageLog = true, WebAPI = "http://localhost:9/", UseWebAPI = true };
            manager.SaveSettings(settings, out status, out errMsg);
            Assert.Equal(0, status);

            ALDLMSettings loaded = manager.LoadSettings(out status, out errMsg);
            Assert.Equal(0, status);
            Assert.Equal("/srv/lm", loaded.WorkingFolder);
            Assert.True(loaded.StoreUsageLog);
            Assert.Equal("http://localhost:9/", loaded.WebAPI);
            Assert.True(loaded.UseWebAPI);
        }
    }
}
