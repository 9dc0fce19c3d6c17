// Stands in for the Windows API Code Pack shell package (Microsoft.WindowsAPICodePack.Dialogs).
// A small own stand-in written from how this project's callers use it, not the real package.
// Only folder picking is supported, over System.Windows.Forms.FolderBrowserDialog.
using System;
using Forms = System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    /// <summary>
    /// A folder picker: ShowDialog starts in InitialDirectory and puts the chosen folder in
    /// FileName. IsFolderPicker and Multiselect are kept for the callers; only single folders
    /// can be picked.
    /// </summary>
    public class CommonOpenFileDialog : IDisposable
    {
        private readonly Forms.FolderBrowserDialog _dialog = new Forms.FolderBrowserDialog();

        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        public CommonFileDialogResult ShowDialog()
        {
            _dialog.SelectedPath = InitialDirectory ?? string.Empty;
            if (_dialog.ShowDialog() != Forms.DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = _dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }
    }
}
