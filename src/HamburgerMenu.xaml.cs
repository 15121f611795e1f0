using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace GALMEDOR
{
	public partial class HamburgerMenu: UserControl
	{
		public HamburgerMenu()
		{
			InitializeComponent();
		}

		MainWindow MainWindow => (MainWindow)Window.GetWindow(this);

		void About_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.OpenAbout();
		}

		void SoftwareUpdates_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.CheckForSoftwareUpdates();
		}

		void FirmwareUpdate_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.OpenFirmwareUpdater();
		}

		/// <summary>
		/// Flashes a firmware image chosen from disk; with shift, it becomes the factory firmware.
		/// </summary>
		public void SelectFirmwareFromDisk(bool shift = false)
		{
			var dialog = new OpenFileDialog(){ Title = "Select 1440 firmware", Filter = "1440 firmware (*.bin)|*.bin|All files (*.*)|*.*" };
			if (dialog.ShowDialog() == true)
			{
				MainWindow.InstallFirmware(new Uri(dialog.FileName), shift);
			}
		}

		/// <summary>
		/// The window hands every key to the open menu, so F8 and Shift+F8 are answered here.
		/// </summary>
		public void CheckForAndHandleEasterEgg()
		{
			if (Keyboard.IsKeyDown(Key.F8))
			{
				SelectFirmwareFromDisk(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
			}
		}
	}
}
