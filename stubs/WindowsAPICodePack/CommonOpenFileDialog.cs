// 代替 (stand-in): Microsoft.WindowsAPICodePack の CommonOpenFileDialog のうち、
// MainWindow.rbnFolder_Click が使うメンバーだけを持つ。NuGet で配布されていないため、
// フォルダー選択は System.Windows.Forms.FolderBrowserDialog に任せる。
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public string DefaultDirectory { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowPlacesList { get; set; }
        public string FileName { get; private set; }

        /// <summary>
        /// This always opens a folder browser and reads only Title and InitialDirectory, whereas
        /// the library shows a file picker unless IsFolderPicker is set.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title;
                dialog.SelectedPath = InitialDirectory;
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
