/*
 * A window that shows this program's version and the connected 1440's firmware; closing it only
 * hides it, so the same window can be shown again.
 */
using System.ComponentModel;
using System.Windows;

namespace GALMEDOR
{
	public partial class About: Window
	{
		public About()
		{
			InitializeComponent();
			SoftwareVersion.Text = $"Version {SoftwareUpdater.CurrentVersion}";
		}

		public void Refresh(string version)
		{
			FirmwareVersion.Text = version == null ? "No 1440 is connected." : $"1440 firmware {version}";
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
		}
	}
}
