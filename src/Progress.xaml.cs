/*
 * A progress window that hides rather than closes, so one instance is reused. Set TotalBytes
 * before Percent so the detail text is right.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace GALMEDOR
{
	public partial class Progress: Window
	{
		public uint TotalBytes;

		public Progress()
		{
			InitializeComponent();
		}

		public string Subtitle
		{
			get { return SubtitleText.Text; }
			set { SubtitleText.Text = value; }
		}

		public double Percent
		{
			get { return Bar.Value; }
			set
			{
				Bar.Value = value;
				// For the text, Percent is a fraction capped at 1, and KB are truncated: 0.5 of
				// 204800 bytes reads "100 of 200 KB".
				Detail.Text = $"{(uint)(Math.Min(value, 1) * TotalBytes) / 1024} of {TotalBytes / 1024} KB";
			}
		}

		/// <summary>
		/// Shows the window for a firmware flash, whose progress isn't reported.
		/// </summary>
		public void Begin()
		{
			Title = "1440 Firmware Update";
			Subtitle = "Updating the 1440's firmware...";
			Detail.Text = "";
			Bar.IsIndeterminate = true;
			Show();
		}

		public void End()
		{
			Bar.IsIndeterminate = false;
			Hide();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
		}
	}
}
