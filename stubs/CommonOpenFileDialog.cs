// Stand-in for the Windows API Code Pack's CommonOpenFileDialog, which no package registry serves:
// the members ImportButton_Click calls, handed on to WinForms' FolderBrowserDialog.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum CommonFileDialogResult { None, Ok, Cancel }

	public class CommonOpenFileDialog
	{
		public bool EnsureReadOnly { get; set; }
		public bool IsFolderPicker { get; set; }
		public bool AllowNonFileSystemItems { get; set; }
		public bool Multiselect { get; set; }
		public string Title { get; set; }
		public string FileName { get; private set; }

		public CommonFileDialogResult ShowDialog()
		{
			using (var dialog = new FolderBrowserDialog(){ Description = Title })
			{
				if (dialog.ShowDialog() != DialogResult.OK)
					return CommonFileDialogResult.Cancel;
				FileName = dialog.SelectedPath;
				return CommonFileDialogResult.Ok;
			}
		}
	}
}
