// Stand-in for WindowsAPICodePack (Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog), which no package
// registry here serves. It picks one folder for real through System.Windows.Forms' FolderBrowserDialog; file picking
// is not used by the application and is not offered.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2,
    }

    public abstract class CommonFileDialog : IDisposable
    {
        public string Title { get; set; }

        /// <summary>When true, the dialog offers no button that makes a new folder.</summary>
        public bool EnsureReadOnly { get; set; }

        /// <summary>FolderBrowserDialog shows file system folders only.</summary>
        public bool AllowNonFileSystemItems { get; set; }

        public string InitialDirectory { get; set; }

        /// <summary>The folder picked by the last ShowDialog that returned Ok.</summary>
        public string FileName { get; protected set; }

        public abstract CommonFileDialogResult ShowDialog();

        public virtual void Dispose()
        {
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        /// <summary>FolderBrowserDialog picks one folder; a multiple selection is not offered.</summary>
        public bool Multiselect { get; set; }

        public override CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title;
                dialog.ShowNewFolderButton = !EnsureReadOnly;
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                {
                    dialog.SelectedPath = InitialDirectory;
                }
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
