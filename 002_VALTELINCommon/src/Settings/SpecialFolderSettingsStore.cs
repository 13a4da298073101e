/*
 * Stores each settings file as UTF-8 text in a Config folder under a Windows special folder and
 * two name segments, and traces every path it touches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VALTELIN.Common.Settings
{
    public class SpecialFolderSettingsStore : JsonNetSettingsStoreBase
    {
        public readonly string SettingFolderPath;

        public SpecialFolderSettingsStore(Environment.SpecialFolder base_folder, string company_name, string product_name)
        {
            this.SettingFolderPath = Path.Combine(Environment.GetFolderPath(base_folder), company_name, product_name, "Config");
            TraceUtil.Trace(new StackTrace(true), "SettingPath='{0}'", this.SettingFolderPath);
            // Creating the folder up front lets the first save succeed; the call does nothing when
            // the folder already exists.
            Directory.CreateDirectory(this.SettingFolderPath);
        }

        protected override void WriteTextFile(string filename, string contents)
        {
            var filepath = Path.Combine(this.SettingFolderPath, filename);
            TraceUtil.Trace(new StackTrace(true), "Filepath='{0}'", filepath);
            // append=false replaces the whole file on each save.
            using (var stream = new StreamWriter(filepath, false, Encoding.UTF8))
            {
                stream.Write(contents);
                stream.Flush();
            }
        }

        protected override string ReadTextFile(string filename)
        {
            var filepath = Path.Combine(this.SettingFolderPath, filename);
            TraceUtil.Trace(new StackTrace(true), "Filepath='{0}'", filepath);
            // A missing file gives null, which the base Load treats as no saved settings and
            // answers with a fresh object.
            if (!File.Exists(filepath)) { return null; }
            using (var stream = new StreamReader(filepath, Encoding.UTF8))
            {
                return stream.ReadToEnd();
            }
        }
    }
}
