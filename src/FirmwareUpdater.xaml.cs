/*
 * Checks the update server on a background task, downloads any newer firmware to a temporary file,
 * and only then sets Update and shows the window on the UI thread. The Install button hands off to
 * the owner's callback. Closing hides the window, so one instance serves every check.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace GALMEDOR
{
	public class FirmwareUpdaterDelegate
	{
		public readonly Action InstallFirmware;

		public FirmwareUpdaterDelegate(Action installFirmware)
		{
			InstallFirmware = installFirmware;
		}
	}

	/// <summary>
	/// Offers the newest firmware on the update server when it is newer than the connected
	/// 1440's.
	/// </summary>
	public partial class FirmwareUpdater: Window
	{
		readonly FirmwareUpdaterDelegate Delegate;

		public Uri Update;
		public readonly Progress Progress = new Progress();

		public FirmwareUpdater(FirmwareUpdaterDelegate callbacks)
		{
			InitializeComponent();
			Delegate = callbacks;
			Check();
		}

		public void Check()
		{
			// Read on the calling thread before the task starts, so GALMEDOR1440.Initialize must
			// already have run. A null version (factory blank or disconnected) counts as older, so
			// any firmware on the server is offered.
			var current = GALMEDOR1440.Looper.Version;
			Task.Run(() =>
			{
				var newest = SoftwareUpdater.AskServer("firmware.txt");
				if (newest == null || !SoftwareUpdater.IsNewer(newest[0], current))
					return;
				var image = Path.GetTempFileName();
				try
				{
					using (var client = new WebClient())
					{
						client.DownloadFile(new Uri(SoftwareUpdater.Server, newest[1]), image);
					}
				}
				catch (WebException)
				{
					File.Delete(image);
					return;
				}
				Dispatcher.Invoke(() =>
				{
					Update = new Uri(image);
					Message.Text = $"Firmware {newest[0]} is available for your 1440.";
					Show();
				});
			});
		}

		void Install_Click(object sender, RoutedEventArgs e)
		{
			Delegate.InstallFirmware();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
		}
	}
}
