/*
 * Saves a settings object through one SettingsProvider and reads it back through a new one, so the
 * values must come from the file and not from memory.
 */
using System;
using System.IO;
using VALTELIN.Common.Settings;
using Xunit;

namespace VALTELIN.Tests
{
    public class SettingsTests : IDisposable
    {
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose() => Directory.Delete(m_Folder, true);

        public class SampleSettings
        {
            public int PortNo { get; set; }

            public string Name { get; set; }
        }

        // A rooted company name puts the store's folder under the temporary folder.
        private SettingsProvider CreateProvider() => new SettingsProvider(new SpecialFolderSettingsStore(Environment.SpecialFolder.LocalApplicationData, m_Folder, "VALTELIN"));

        [Fact]
        public void SaveAndLoad()
        {
            CreateProvider().SaveSettings(new SampleSettings { PortNo = 20000, Name = "設定" });

            var loaded = CreateProvider().GetSettings<SampleSettings>();
            Assert.Equal(20000, loaded.PortNo);
            Assert.Equal("設定", loaded.Name);
            // The file lands under the test folder, then "VALTELIN" and "Config", and is named
            // after the settings type with ".config.json".
            Assert.True(File.Exists(Path.Combine(m_Folder, "VALTELIN", "Config", "SampleSettings.config.json")));
        }
    }
}
