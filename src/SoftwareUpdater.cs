using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace GALMEDOR
{
	/// <summary>
	/// Tells the user whether a newer version of this program is on the update server.
	/// </summary>
	public class SoftwareUpdater
	{
		public static readonly Uri Server = new Uri(ConfigurationManager.AppSettings["UpdateServer"]);
		public static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;

		readonly Action Install;

		public SoftwareUpdater(Action install)
		{
			Install = install;
		}

		/// <summary>
		/// The lines of a file on the update server: the newest version, then where to get it.
		/// Null when the server can't be reached.
		/// </summary>
		public static string[] AskServer(string file)
		{
			try
			{
				using (var client = new WebClient())
				{
					return client.DownloadString(new Uri(Server, file)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				}
			}
			catch (WebException)
			{
				return null;
			}
		}

		/// <summary>
		/// No current version counts as older.
		/// </summary>
		public static bool IsNewer(string newest, string current)
		{
			return current == null || new Version(newest) > new Version(current);
		}

		public void Check()
		{
			var dispatcher = Application.Current.Dispatcher;
			Task.Run(() =>
			{
				var newest = AskServer("software.txt");
				dispatcher.Invoke(() =>
				{
					if (newest == null)
					{
						MessageBox.Show("The update server could not be reached. Try again later.", "Software Update", MessageBoxButton.OK);
					}
					else if (!IsNewer(newest[0], CurrentVersion.ToString()))
					{
						MessageBox.Show($"Version {CurrentVersion} is the newest version available.", "You're up to date!", MessageBoxButton.OK);
					}
					else if (MessageBoxResult.Yes == MessageBox.Show($"Version {newest[0]} is available. Would you like to open its download page?", "Software Update", MessageBoxButton.YesNo))
					{
						if (Install != null)
							Install();
						else
							Process.Start(newest[1]);
					}
				});
			});
		}
	}
}
