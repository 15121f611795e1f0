/*
 * Manages the main window of a desktop tool that moves loop audio between disk and a connected
 * 1440 looper through 20 numbered slots, each shown once on an import tab and once on an export
 * tab. Window_Loaded registers device callbacks for connect, disconnect, state change and version.
 * These rebuild both slot lists from the looper's loop table. Asynchronous looper callbacks do
 * their UI work through MainThreadContext.Send, so that context must be captured before
 * GALMEDOR1440.Initialize runs. Import writes the selected device loops as WAV files into a chosen
 * folder. Export queues files produced by Wave.ConvertAudioFile per destination slot in
 * SelectedExportSlots, checks them against capacity on a meter, sends them, and then deletes the
 * converted files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using System.Timers;

using GALMEDOR.Misc;
using GALMEDOR.Resources;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;

namespace GALMEDOR
{
	public partial class MainWindow: Window
	{
		/// <summary>
		/// Device capacity in sample frames. The meter and the "too large" check measure totals
		/// against this value.
		/// </summary>
		const uint MAXSAMPLES = 63504000;
		/// <summary>
		/// Width of a completely full meter bar. SetMeterValueAndCaption scales the used fraction
		/// to this width.
		/// </summary>
		const double METERMAX = 240;

		/// <summary>
		/// UI-thread context captured in Window_Loaded. Looper and Task callbacks post UI updates
		/// through it with Send, which blocks the calling thread until the UI thread has run the
		/// delegate.
		/// </summary>
		SynchronizationContext MainThreadContext;

		public About About;
		public Progress Progress;

		List<Slot> ImportSlots;
		List<Slot> ExportSlots;
		SoftwareUpdater SoftwareUpdater;
		FirmwareUpdater FirmwareUpdater;

		/// <summary>
		/// Numbers of the checked import slots. The Import and Erase buttons are enabled exactly
		/// when this set is non-empty.
		/// </summary>
		GALMEDORSet SelectedImportSlots = new GALMEDORSet();
		/// <summary>
		/// Queued exports keyed by destination slot number. Each ExportInfo holds the converted
		/// file, its audio byte count, and whether the destination already holds a loop.
		/// </summary>
		Dictionary<byte, ExportInfo> SelectedExportSlots = new Dictionary<byte, ExportInfo>();

		public MainWindow()
		{
			InitializeComponent();

			// List order must match slot numbers, because other methods find a slot with
			// ImportSlots[number - 1] or ExportSlots[number - 1].
			ImportSlots = new List<Slot>()
			{
				ImportSlot1, ImportSlot2, ImportSlot3, ImportSlot4, ImportSlot5,
				ImportSlot6, ImportSlot7, ImportSlot8, ImportSlot9, ImportSlot10,
				ImportSlot11, ImportSlot12, ImportSlot13, ImportSlot14, ImportSlot15,
				ImportSlot16, ImportSlot17, ImportSlot18, ImportSlot19, ImportSlot20
			};
			ExportSlots = new List<Slot>()
			{
				ExportSlot1, ExportSlot2, ExportSlot3, ExportSlot4, ExportSlot5,
				ExportSlot6, ExportSlot7, ExportSlot8, ExportSlot9, ExportSlot10,
				ExportSlot11, ExportSlot12, ExportSlot13, ExportSlot14, ExportSlot15,
				ExportSlot16, ExportSlot17, ExportSlot18, ExportSlot19, ExportSlot20
			};

			// One delegate object is shared by all 40 slots, so every slot event reaches the
			// handlers below and is told apart by the Slot argument.
			var cb = new SlotDelegate(CheckboxStateChangedForImportSlot, NameEditingShouldBeginForSlot, NameEditingEndedForSlot, ButtonClickedForExportSlot, ExportAboutToBeRemoved, ExportRemoved, DownstreamSlot, ReceivedDroppedFilesForExportSlot);
			foreach (var slot in ImportSlots)
			{
				slot.Delegate = cb;
				slot.NumberBox.Content = slot.Tag;
				// Import names stay read-only until the slot is checked.
				// CheckboxStateChangedForImportSlot then makes that one field editable.
				slot.Field.SetEditable(false);
				slot.DefaultName = $"Loop {slot.Tag}";
			}
			foreach (var slot in ExportSlots)
			{
				slot.Delegate = cb;
				slot.NumberBox.Content = slot.Tag;
				slot.DefaultName = $"Loop {slot.Tag}";
			}

			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.Manual;
			// The window is centred by hand in the work area, using its own size, because the
			// start location is set to Manual.
			Left = SystemParameters.WorkArea.Width / 2 - Width / 2;
			Top = SystemParameters.WorkArea.Height / 2 - Height / 2;

			Application.Current.MainWindow = this;
			// The window is registered as the application's main window and then hidden. This
			// constructor does not show it again.
			Hide();

			About = new About();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// This must be captured before Initialize below, because the connect callback already
			// uses MainThreadContext.
			MainThreadContext = SynchronizationContext.Current;
			Progress = new Progress();

			// Puts the UI into the disconnected state (meter hidden, slots vacant, selection
			// buttons off) before any device is reported.
			LooperHasBeenDisconnected();
			GALMEDOR1440.Initialize(new GALMEDOR1440Delegate(LooperIsConnected, LooperHasBeenDisconnected, LooperInternalStateChanged, LooperVersionRefresh), this);

			// Later web requests in this process are limited to TLS 1.2 and use 100-Continue.
			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			SoftwareUpdater = new SoftwareUpdater(null);

			// F8 and Shift+F8 both open a firmware file from disk through the hamburger menu; the
			// Shift version passes shift:true.
			F8Hook.InputGestures.Add(new KeyGesture(Key.F8));
			CommandBindings.Add(new CommandBinding(F8Hook, F8_Triggered));

			ShiftF8Hook.InputGestures.Add(new KeyGesture(Key.F8, ModifierKeys.Shift));
			CommandBindings.Add(new CommandBinding(ShiftF8Hook, ShiftF8_Triggered));
		}

		readonly RoutedCommand F8Hook = new RoutedCommand();
		private void F8_Triggered(object sender, ExecutedRoutedEventArgs e)
		{
			HamburgerMenu.SelectFirmwareFromDisk();
		}

		readonly RoutedCommand ShiftF8Hook = new RoutedCommand();
		private void ShiftF8_Triggered(object sender, ExecutedRoutedEventArgs e)
		{
			HamburgerMenu.SelectFirmwareFromDisk(shift:true);
		}

		#region Import, Export & About management
			/// <summary>
			/// Returns null for every slot number and context.
			/// </summary>
			Slot DownstreamSlot(byte number, SlotContext context) { return null; }
			#region Software & Firmware updates
				/// <summary>
				/// Runs when the device reports its version. The first report creates the
				/// FirmwareUpdater, and later reports ask the existing one to check again.
				/// </summary>
				void LooperVersionRefresh(String version)
				{
					About.Refresh(version);
					if (FirmwareUpdater == null)
					{
						FirmwareUpdater = new FirmwareUpdater(new FirmwareUpdaterDelegate(InstallFirmware));
					}
					else
					{
						FirmwareUpdater.Check();
					}
				}
			#endregion

			/// <summary>
			/// Connect handler. It resets both selections, shows the meter, and then loads the loop
			/// table asynchronously to fill both slot lists.
			/// </summary>
			void LooperIsConnected(GALMEDOR1440 looper)
			{
				// lazy init here
				if (FirmwareUpdater == null)
				{
					FirmwareUpdater = new FirmwareUpdater(new FirmwareUpdaterDelegate(InstallFirmware));
				}
				else
				{
					FirmwareUpdater.Check();
				}

				// Once a factory image has been chosen (FactoryFirmware is static), connecting a
				// factory-blank device flashes that image straight away. Any connected device then
				// skips the normal slot loading.
				if (FactoryFirmware != null)
				{
					if (looper.FactoryBlank)
					{
						InstallFirmware(FactoryFirmware);
					}
					return;
				}

				SelectedImportSlots.RemoveAll();
				SelectedExportSlots.RemoveAll();
				ImportButton.IsEnabled = false;
				EraseButton.IsEnabled = false;

				SelectAll.IsEnabled = true;
				DeselectAll.IsEnabled = true;

				Meter.Width = 0;
				MeterCaption.Content = "Space remaining: 24 min, 0 sec";
				var visibles = new List<UIElement>(){ Meter, MeterTrack, MeterCaption };
				foreach (var v in visibles)
				{
					v.Visibility = Visibility.Visible;
				}

				// The loops callback may run off the UI thread, so all slot changes happen inside
				// Send. A null table is treated as "no loops", which marks every slot vacant.
				looper.Loops((loops) =>
				{
					if (loops == null)
					{
						loops = new Dictionary<int, object>();
					}
					MainThreadContext.Send(delegate(Object state)
					{
						foreach (var slot in ImportSlots)
						{
							// Loop table keys are slot numbers. A slot with no entry is vacant.
							var loop = loops.ContainsKey((byte)slot.Number) ? (Loop1440)loops[(byte)slot.Number] : null;
							if (loop == null)
							{
								slot.Occupied = false;
								slot.State = SlotState.Vacant;
							}
							else
							{
								slot.Occupied = true;
								slot.Field.Text = slot.DefaultName;
								slot.Samples = loop.Samples;
								slot.Bytes = loop.Bytes;
								slot.AlignedBytes = loop.AlignedBytes;
								slot.State = SlotState.Occupied;
							}
						}
						foreach (var slot in ExportSlots)
						{
							var loop = loops.ContainsKey((byte)slot.Number) ? (Loop1440)loops[(byte)slot.Number] : null;
							if (loop == null)
							{
								slot.Occupied = false;
								slot.State = SlotState.Vacant;
							}
							else
							{
								slot.Occupied = true;
								slot.Field.Text = slot.DefaultName;
								slot.Samples = loop.Samples;
								slot.Bytes = loop.Bytes;
								slot.AlignedBytes = loop.AlignedBytes;
								slot.State = SlotState.Occupied;
							}
						}
						// The meter is recomputed only after both lists are updated, because the
						// total reads ImportSlots.Occupied and Samples.
						SetMeterValueAndCaption(ExistingAndTeedUpExportSamples());
					}, null);
				});
			}
			/// <summary>
			/// Applies a fresh device status. It rebuilds the import selection from a saved copy,
			/// so only slots that still hold a loop stay checked. It also re-marks which queued
			/// exports would overwrite audio.
			/// </summary>
			void LooperInternalStateChanged(Dictionary<string, object> status)
			{
				var selection = SelectedImportSlots.Copy;
				// With no copy of the selection available, the whole update is skipped and the
				// slots keep their previous state.
				if (selection == null)
					return;

				SelectedImportSlots.RemoveAll();
				ImportButton.IsEnabled = false;
				EraseButton.IsEnabled = false;

				var loops = (Dictionary<int, object>)status["loops"];
				if (loops == null)
				{
					loops = new Dictionary<int, object>();
				}

				foreach (var slot in ImportSlots)
				{
					var loop = loops.ContainsKey((byte)slot.Number) ? (Loop1440)loops[(byte)slot.Number] : null;
					if (loop == null)
					{
						slot.Occupied = false;
						slot.State = SlotState.Vacant;
					}
					else
					{
						slot.Occupied = true;
						slot.Selected = selection.Contains((byte)slot.Number);
						slot.Samples = loop.Samples;
						slot.Bytes = loop.Bytes;
						slot.AlignedBytes = loop.AlignedBytes;
						// A name typed by the user survives the refresh. Only slots without a
						// custom name go back to "Loop N".
						if (slot.CustomImportName == null)
						{
							slot.Field.Text = slot.DefaultName;
						}
						slot.State = SlotState.Occupied;
						if (!selection.Contains((byte)slot.Number))
							continue;
						SelectedImportSlots.Add((byte)slot.Number);
						ImportButton.IsEnabled = true;
						EraseButton.IsEnabled = true;
					}
				}

				var warn = false;
				foreach (var slot in ExportSlots)
				{
					// Queued export, if any, for this destination. Its Occupied flag is cleared
					// first and then set again only when the device has a loop in that slot.
					var selected = SelectedExportSlots.ContainsKey((byte)slot.Number) ? SelectedExportSlots[(byte)slot.Number] : null;
					if (selected != null)
					{
						selected.Occupied = false;
					}

					var loop = loops.ContainsKey((byte)slot.Number) ? (Loop1440)loops[(byte)slot.Number] : null;
					if (loop == null)
					{
						slot.Occupied = false;
						slot.State = SlotState.Vacant;
					}
					else
					{
						slot.Occupied = true;
						slot.Selected = selection.Contains((byte)slot.Number);
						slot.Field.Text = slot.DefaultName;
						slot.Samples = loop.Samples;
						slot.Bytes = loop.Bytes;
						slot.State = SlotState.Occupied;
						if (selected != null)
						{
							selected.Occupied = slot.Occupied;
						}
						// The warning is shown if at least one queued export targets a slot that
						// now holds a loop.
						if (!warn)
						{
							if (selected != null)
							{
								if (selected.Occupied)
								{
									warn = true;
								}
							}
						}
					}
				}
				Warning.Visibility = (warn ? Visibility.Visible : Visibility.Hidden);

				SetMeterValueAndCaption(ExistingAndTeedUpExportSamples());
			}
			/// <summary>
			/// Resets the window to its no-device state: About shows no version, both selections
			/// are emptied, and every slot is vacant with zero sizes.
			/// </summary>
			void LooperHasBeenDisconnected()
			{
				About.Refresh(null);

				SelectedImportSlots.RemoveAll();
				SelectedExportSlots.RemoveAll();
				ImportButton.IsEnabled = false;
				EraseButton.IsEnabled = false;

				SelectAll.IsEnabled = false;
				DeselectAll.IsEnabled = false;

				var invisibles = new List<UIElement>(){ Meter, MeterTrack, MeterCaption };
				foreach (var i in invisibles)
				{
					i.Visibility = Visibility.Hidden;
				}
				Meter.Width = 0;
				MeterCaption.Content = "Space remaining: 24 min, 0 sec";

				foreach (var slot in ImportSlots)
				{
					// Focus is moved off each name field before its text and custom name are
					// cleared.
					slot.Field.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
					slot.Selected = false;
					slot.Occupied = false;
					slot.CustomImportName = null;
					slot.Field.Text = "";
					slot.Bytes = 0;
					slot.Samples = 0;
					slot.AlignedBytes = 0;
					slot.State = SlotState.Vacant;
				}
				foreach (var slot in ExportSlots)
				{
					// Export slots lose their queued-file marker here, but SelectedExportSlots is
					// emptied above without deleting the converted files.
					slot.Exporting = null;
					slot.Occupied = false;
					slot.Bytes = 0;
					slot.Samples = 0;
					slot.AlignedBytes = 0;
					slot.State = SlotState.Vacant;
				}
			}
			/// <summary>
			/// Total sample frames the device would hold after the queued exports. Occupied import
			/// slots give the current contents by slot number, and each queued export replaces the
			/// entry for its destination because it overwrites that slot. Example: slot 1 holds
			/// 1000 and slot 2 holds 2000, with exports queued to slot 2 (600 frames) and slot 5
			/// (400). The map becomes {1:1000, 2:600, 5:400}, for a total of 2000.
			/// </summary>
			uint ExistingAndTeedUpExportSamples()
			{
				var samples = new Dictionary<uint, uint>();
				if (samples == null)
				{
					return 0;
				}

				foreach (var slot in ImportSlots)
				{
					if (!slot.Occupied)
						continue;
					samples.Add(slot.Number, slot.Samples);
				}
				foreach (var pair in SelectedExportSlots)
				{
					var info = pair.Value;
					if (info == null)
						continue;
					// Destination 0 is not a slot number and is left out of the total.
					if (info.Destination == 0)
						continue;
					if (samples.ContainsKey(info.Destination))
					{
						samples.Remove(info.Destination);
					}
					// Queued sizes are stored in bytes. Dividing by FRAMEBYTES puts them in the
					// same unit as slot.Samples.
					samples.Add(info.Destination, info.Bytes / Loop1440.FRAMEBYTES);
				}

				uint total = 0;
				foreach (var pair in samples)
				{
					total += pair.Value;
				}
				return total;
			}
			/// <summary>
			/// Same total as the overload above, but also counts a candidate file of `proposed`
			/// frames for slot `number`, replacing whatever was counted for that slot. This checks
			/// a file against capacity before it is queued.
			/// </summary>
			uint ExistingAndTeedUpExportSamples(uint proposed, byte number)
			{
				var samples = new Dictionary<uint, uint>();
				if (samples == null)
				{
					return 0;
				}

				foreach (var slot in ImportSlots)
				{
					if (!slot.Occupied)
						continue;
					samples.Add(slot.Number, slot.Samples);
				}
				foreach (var pair in SelectedExportSlots)
				{
					var info = pair.Value;
					if (info == null)
						continue;
					if (info.Destination == 0)
						continue;
					if (samples.ContainsKey(info.Destination))
					{
						samples.Remove(info.Destination);
					}
					samples.Add(info.Destination, info.Bytes / Loop1440.FRAMEBYTES);
				}
				if (samples.ContainsKey(number))
				{
					samples.Remove(number);
				}
				samples.Add(number, proposed);

				uint total = 0;
				foreach (var pair in samples)
				{
					total += pair.Value;
				}
				return total;
			}
			/// <summary>
			/// Draws the meter from the used frame count. Example: with 150 seconds left, minutes
			/// is 2 and seconds is 30, and the bar is orange (over 60, up to 240). If half of
			/// MAXSAMPLES is used, the width is 120 of 240.
			/// </summary>
			void SetMeterValueAndCaption(uint samples)
			{
				// Clamping to MAXSAMPLES keeps the unsigned subtraction below from wrapping when
				// the queue is over capacity.
				samples = Math.Min(Math.Max(0, samples), MAXSAMPLES);
				uint seconds = ((MAXSAMPLES - samples) / Wave.RATE);
				var bar = seconds <= 60.0 ? Cache.MeterBarRed : seconds <= 240.0 ? Cache.MeterBarOrange : Cache.MeterBarGreen;
				var minutes = seconds / 60;
				seconds -= minutes * 60;
				var width = ((double)samples / MAXSAMPLES) * METERMAX;
				Meter.Source = bar;
				Meter.Width = width;
				MeterCaption.Content = $"Space remaining: {minutes} min, {seconds} sec";
			}
		#endregion

		#region Export slots
			/// <summary>
			/// Queues an audio file for an export slot. Only the first file is used. Conversion
			/// runs on a worker task, and the capacity check and queue update run on the UI thread.
			/// </summary>
			public void ReceivedDroppedFilesForExportSlot(Slot slot, List<String> files)
			{
				if (slot == null)
					return;
				if (files == null)
					return;
				if (files.Count < 1)
					return;
				var path = files[0];
				if (path == null)
					return;
				var url = new Uri(path);
				if (url == null)
					return;

				Task.Factory.StartNew(delegate
				{
					// ConvertAudioFile returns the path of a new file. That converted file, not
					// the dropped one, is what gets sent and later deleted.
					var file = Wave.ConvertAudioFile(path);
					if (file == null)
						return;
					MainThreadContext.Send(delegate(Object state)
					{
						FileInfo fileInfo = new FileInfo(file);
						if (fileInfo == null)
							return;
						long size = fileInfo.Length;
						// Files shorter than 44 bytes are rejected, because 44 is taken off the
						// length below and the result is cast to uint.
						if (size < 44)
							return;
						ExportInfo info = new ExportInfo(new Uri(file), (byte)slot.Number, slot.Occupied, (uint)(size - 44));
						if (info == null)
							return;

						// The candidate is checked together with everything already on the device
						// and in the queue, replacing any earlier file for this slot.
						uint samples = this.ExistingAndTeedUpExportSamples(info.Bytes / Loop1440.FRAMEBYTES, (byte)slot.Number);
						if (samples >= MAXSAMPLES)
						{
							// An oversized file is never queued, so its converted copy is deleted
							// here.
							try
							{
								File.Delete(file);
							}
							catch (Exception)
							{
							}
							MessageBox.Show("This file is too large for the available space on your 1440.", "", MessageBoxButton.OK);
							return;
						}
						SetMeterValueAndCaption(samples);

						// The slot shows the original dropped path, while info.Source points at
						// the converted file.
						slot.Exporting = url;
						if (SelectedExportSlots.ContainsKey((byte)slot.Number))
						{
							// An earlier queued file for this slot is replaced. Its converted file
							// is deleted before the entry is removed.
							ExportAboutToBeRemoved(slot);
							SelectedExportSlots.Remove((byte)slot.Number);
						}
						SelectedExportSlots.Add((byte)slot.Number, info);

						ExportButton.IsEnabled = SelectedExportSlots.Count != 0;

						// A drop onto a slot that already holds a loop shows the overwrite
						// warning.
						if (slot.Occupied)
						{
							Warning.Visibility = Visibility.Visible;
						}
					}, null);
				});
			}
			/// <summary>
			/// Lets the user pick one supported file, then sends it down the same path as a
			/// drag-and-drop. The call is posted back through Task and Send, so it runs on the UI
			/// thread after the dialog has closed.
			/// </summary>
			void ButtonClickedForExportSlot(Slot slot)
			{
				if (slot == null)
					return;
				var dialog = new OpenFileDialog();
				if (dialog == null)
					return;
				dialog.Multiselect = false;
				dialog.Filter = Wave.SupportedFormatsFilter;
				if (dialog.Filter == null)
					return;
				if (false == dialog.ShowDialog())
					return;
				var path = dialog.FileName;
				if (path == null)
					return;

				var files = new List<String>();
				if (files == null)
					return;
				files.Add(path);

				Task.Factory.StartNew(delegate
				{
					MainThreadContext.Send(delegate(Object state)
					{
						ReceivedDroppedFilesForExportSlot(slot, files);
					}, null);
				});
			}
		#endregion

		#region Import slots
			/// <summary>
			/// Checking a slot makes its name field the only editable one. Unchecking locks every
			/// field, puts the unchecked slot's name back to the default, and removes it from the
			/// selection. Both buttons then follow the selection count.
			/// </summary>
			void CheckboxStateChangedForImportSlot(Slot slot, bool focus)
			{
				if (slot == null)
					return;
				if (slot.Selected)
				{
					foreach (var other in ImportSlots)
					{
						if (other == slot)
							continue;
						other.Field.SetEditable(false);
						other.Sync();
					}
					slot.Field.SetEditable(true);
					slot.Sync();
					if (focus)
					{
						// Passing focus = true selects the whole name so the user can type over it
						// at once.
						slot.Field.SelectAll();
					}
					SelectedImportSlots.Add((byte)slot.Number);
				}
				else
				{
					foreach (var other in ImportSlots)
					{
						other.Field.SetEditable(false);
						other.Sync();
					}
					slot.Field.Text = slot.DefaultName;
					SelectedImportSlots.Remove((byte)slot.Number);
				}
				ImportButton.IsEnabled = SelectedImportSlots.Count != 0;
				EraseButton.IsEnabled = SelectedImportSlots.Count != 0;
			}
			/// <summary>
			/// Both name-editing callbacks only write a trace line to the console.
			/// </summary>
			void NameEditingShouldBeginForSlot(Slot slot)
			{
				Console.WriteLine("NAME EDITING SHOULD BEGIN");
			}
			void NameEditingEndedForSlot(Slot slot)
			{
				Console.WriteLine("END");
			}
		#endregion

		#region Export slot delegate stuff
			/// <summary>
			/// Deletes the converted file of the export queued for this slot. It does not remove
			/// the queue entry, so the caller must do that afterwards.
			/// </summary>
			void ExportAboutToBeRemoved(Slot slot)
			{
				if (slot == null)
					return;
				// This indexer requires that an export is queued for the slot.
				var info = SelectedExportSlots[(byte)slot.Number];
				if (info == null)
					return;
				var url = info.Source;
				if (url == null)
					return;
				var path = url.LocalPath;
				if (path == null)
					return;
				try
				{
					File.Delete(path);
				}
				catch (Exception)
				{
				}
			}
			/// <summary>
			/// Runs after a queued export is removed from its slot. It drops the queue entry,
			/// updates the Export button, and works out the overwrite warning again.
			/// </summary>
			void ExportRemoved(Slot slot)
			{
				slot.Exported = false;

				SelectedExportSlots.Remove((byte)slot.Number);

				ExportButton.IsEnabled = SelectedExportSlots.Count != 0;

				// The warning stays visible while any export slot that holds a loop still shows a
				// queued file.
				bool all = true;
				foreach (var exportSlot in ExportSlots)
				{
					if (exportSlot.Occupied && exportSlot.Exporting != null)
					{
						all = false;
						break;
					}
				}
				Warning.Visibility = (all ? Visibility.Hidden : Visibility.Visible);

				SetMeterValueAndCaption(ExistingAndTeedUpExportSamples());
			}
		#endregion

		#region App life cycle stuff
			/// <summary>
			/// Asks the looper to shut down, then forces the process to exit after 3 seconds from a
			/// one-shot timer thread. Exit does not wait for other foreground threads or windows.
			/// </summary>
			protected override void OnClosed(EventArgs e)
			{
				base.OnClosed(e);

				GALMEDOR1440.Looper.Shutdown();

				var timer = new System.Timers.Timer(){ Interval = 3000f, AutoReset = false };
				timer.Elapsed += TimesUp;
				timer.Start();
			}
			void TimesUp(object sender, ElapsedEventArgs e)
			{
				Environment.Exit(0);
			}
		#endregion

		/// <summary>
		/// Copies the selected loops into WAV files in a chosen folder. Progress is measured in
		/// bytes against the slots' reported sizes, and the Shield stays visible until the
		/// completion callback.
		/// </summary>
		private void ImportButton_Click(object sender, RoutedEventArgs e)
		{
			if (GALMEDOR1440.Looper.Busy())
			{
				MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
				return;
			}
			var dialog = new CommonOpenFileDialog();
			if (dialog == null)
				return;
			dialog.EnsureReadOnly = true;
			dialog.IsFolderPicker = true;
			dialog.AllowNonFileSystemItems = false;
			dialog.Multiselect = false;
			dialog.Title = "Select folder to import into";
			if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
				return;
			var folder = dialog.FileName;
			if (folder == null)
				return;

			var looper = GALMEDOR1440.Looper;
			if (looper == null)
				return;

			// Slot numbers are sorted, so the loops arrive in ascending slot order.
			var numbers = SelectedImportSlots.AllItemsSorted;
			if (numbers == null)
				return;

			uint bytes = 0;
			uint total = 0;
			foreach (var number in numbers)
			{
				// Slot numbers start at 1, so slot N is at index N - 1.
				Slot slot = ImportSlots[number - 1];
				if (slot == null)
					return;
				total += slot.Bytes;
			}

			// OpenProgress does nothing when total is 0, but the import still runs.
			OpenProgress(total, SlotContext.Import);
			Shield.Visibility = Visibility.Visible;

			looper.ImportLoops(numbers,
			//	progress
				(accumulated, number) =>
			{
				MainThreadContext.Send(delegate(Object state)
				{
					this.Progress.Percent = (double)accumulated / (double)total;
				}, null);
			},
			//	partialCompletion
				(wave, number) =>
			{
				if (wave == null)
					return;
				// Completed loop sizes are added up here, so the bar can move forward per finished
				// loop as well as through the progress callback.
				bytes += (uint)wave.Length;

				var slot = ImportSlots[number - 1];
				if (slot == null)
					return;

				var name = slot.Name;
				if (name == null)
					return;

				// An existing file is never overwritten. Example: if "Loop 3.wav" and "Loop
				// 3-2.wav" already exist, the new file is written as "Loop 3-3.wav".
				uint counter = 2;
				var filename = name;
				string path = $"{folder}\\{filename}.wav";
				while (File.Exists(path))
				{
					filename = $"{name}-{counter++}";
					path = $"{folder}\\{filename}.wav";
				}
				wave.WriteToFile(path);

				MainThreadContext.Send(delegate(Object state)
				{
					this.Progress.Percent = (double)bytes / (double)total;
					slot.CustomImportName = null;
					slot.Field.Text = slot.DefaultName;
					slot.State = SlotState.Occupied;
				}, null);
			},
			// completion
				(transferred) =>
			{
				MainThreadContext.Send(delegate(Object state)
				{
					this.Progress.Percent = 1.0;
					this.Progress.Hide();
					// Clearing the selection disables Import and Erase again.
					DeselectAll_Click(null, null);
					Shield.Visibility = Visibility.Hidden;
				}, null);
			});
		}

		/// <summary>
		/// Opens the progress window on top of the main window with a subtitle built from the
		/// selection size, for example "Importing 3 loops from the 1440...". A zero total opens
		/// nothing, which also avoids dividing by zero in the percentages.
		/// </summary>
		private void OpenProgress(uint total, SlotContext context)
		{
			if (total == 0)
				return;

			var isImport = context == SlotContext.Import;

			CloseMenu();

			// The count comes from the selection or the queue, not from the total passed in.
			int amount = isImport ? SelectedImportSlots.Count : SelectedExportSlots.Count;

			Progress.Left = Left;
			Progress.Top = Top;
			Progress.Title = isImport ? "1440 Import" : "1440 Export";
			Progress.Subtitle = String.Format("{0}porting {1} {2} {3} the 1440...",
				isImport ? "Im" : "Ex",
				amount, (amount == 1 ? "loop" : "loops"),
				isImport ? "from" : "to"
			);
			Progress.TotalBytes = total;
			Progress.Percent = 0;
			Progress.Show();
		}

		/// <summary>
		/// Sends every queued export to the device. It asks for confirmation first if any
		/// destination already holds a loop. On completion it deletes the converted files, clears
		/// the queue and refreshes the device state.
		/// </summary>
		private void ExportButton_Click(object sender, RoutedEventArgs e)
		{
			if (GALMEDOR1440.Looper.Busy())
			{
				MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
				return;
			}
			var looper = GALMEDOR1440.Looper;
			if (looper == null)
				return;

			var loops = SelectedExportSlots;
			if (loops.Count == 0)
				return;

			uint bytes = 0;
			uint total = 0;
			bool warn = false;
			foreach (var pair in loops)
			{
				var slot = pair.Value;
				// A null entry stops the whole export before anything is sent.
				if (slot == null)
					return;
				// Each queued size already has the 44-byte WAV header taken off, giving progress in
				// audio bytes.
				total += slot.Bytes;
				if (!warn)
				{
					if (slot.Occupied)
					{
						warn = true;
					}
				}
			}

			if (warn && MessageBoxResult.Yes != MessageBox.Show("Overwriting loop slots will erase audio on the 1440. Erased audio cannot be restored. Would you like to continue?", "", MessageBoxButton.YesNo))
				return;

			OpenProgress(total, SlotContext.Export);
			Shield.Visibility = Visibility.Visible;

			looper.ExportLoops(loops,
			//	progress
				(accumulated, number) =>
			{
				MainThreadContext.Send(delegate(Object state)
				{
					this.Progress.Percent = (double)accumulated / (double)total;
				}, null);
			},
			//	partialCompletion
				(exported, number) =>
			{
				bytes += exported;
				MainThreadContext.Send(delegate(Object state)
				{
					this.Progress.Percent = (double)bytes / (double)total;
				}, null);
			},
			//	completion
				(transferred) =>
			{
				// Deleting here, after the transfer, keeps the converted files in place while the
				// looper still reads them.
				foreach (var pair in loops)
				{
					var slot = pair.Value;
					if (slot == null)
						continue;
					var url = slot.Source;
					if (url == null)
						continue;
					var path = url.LocalPath;
					if (path == null)
						continue;
					// Try to delete the file after EXPORT is complete
					try
					{
						File.Delete(path);
					}
					catch (Exception)
					{
					}
				}
				MainThreadContext.Send(delegate(Object state)
				{
					this.Progress.Percent = 1.0;
					this.Progress.Hide();
					// The queue is emptied after its files were deleted above, so
					// DeselectAllExportSlots does not delete anything itself.
					DeselectAllExportSlots();
					GALMEDOR1440.Refresh();
					Shield.Visibility = Visibility.Hidden;
				}, null);
			});
		}

		/// <summary>
		/// Selects only slots that hold a loop and have a non-empty name. The buttons are enabled
		/// only if at least one slot was selected.
		/// </summary>
		private void SelectAll_Click(object sender, RoutedEventArgs e)
		{
			SelectedImportSlots.RemoveAll();

			bool select = false;
			foreach (Slot slot in ImportSlots)
			{
				if (slot.Occupied && slot.Name != null && slot.Name.Length > 0)
				{
					slot.Selected = true;
					select = true;
					SelectedImportSlots.Add((byte)slot.Number);
				}
			}
			if (select)
			{
				ImportButton.IsEnabled = true;
				EraseButton.IsEnabled = true;
			}
		}

		private void DeselectAll_Click(object sender, RoutedEventArgs e)
		{
			// The inverse of the above for loop
			foreach (var slot in ImportSlots)
			{
				// Slots with an empty name were never selected by SelectAll, so they are skipped
				// here.
				if (slot.Name == null || slot.Name.Length == 0)
					continue;
				slot.Selected = false;
			}

			SelectedImportSlots.RemoveAll();
			ImportButton.IsEnabled = false;
			EraseButton.IsEnabled = false;
		}
		/// <summary>
		/// Clears the export queue and every slot's queued marker without touching the converted
		/// files on disk.
		/// </summary>
		private void DeselectAllExportSlots()
		{
			SelectedExportSlots.RemoveAll();
			ExportButton.IsEnabled = false;
			foreach (var slot in ExportSlots)
			{
				slot.Exporting = null;
			}
			Warning.Visibility = Visibility.Hidden;
		}

		private void AboutButton_Click(object sender, RoutedEventArgs e)
		{
			OpenAbout();
		}
		/// <summary>
		/// Deletes the converted files of any exports still queued when the window object is
		/// finalized.
		/// </summary>
		~MainWindow()
		{
			// Delete any golems that were created via the Export slot
			var loops = SelectedExportSlots;
			if (loops.Count == 0)
				return;
			foreach (var pair in loops)
			{
				var slot = pair.Value;
				if (slot == null)
					continue;
				var url = slot.Source;
				if (url == null)
					continue;
				var path = url.LocalPath;
				if (path == null)
					continue;
				// Try to delete the file after EXPORT
				try
				{
					File.Delete(path);
				}
				catch (Exception)
				{
				}
			}
		}

		#region Tab Management
		private void ImportTabButton_Click(object sender, RoutedEventArgs e)
		{
			ImportTabButton.Selected = true;
			ExportTabButton.Selected = false;
			Tabs.SelectedItem = ImportTabView;
		}
		private void ExportTabButton_Click(object sender, RoutedEventArgs e)
		{
			// The meter is refreshed before the export tab is shown, because it reflects the
			// queued exports.
			SetMeterValueAndCaption(ExistingAndTeedUpExportSamples());
			ExportTabButton.Selected = true;
			ImportTabButton.Selected = false;
			Tabs.SelectedItem = ExportTabView;
		}
		#endregion

		/// <summary>
		/// Erases the selected loops from the device after a confirmation and a busy check. The
		/// completion callback clears the selection and marks each erased number vacant in both
		/// slot lists before refreshing.
		/// </summary>
		private void EraseButton_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBoxResult.Yes != MessageBox.Show("Erased loop audio cannot be restored. Would you like to continue?", "", MessageBoxButton.YesNo)){return;}
			if (GALMEDOR1440.Looper.Busy())
			{
				MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
				return;
			}

			var looper = GALMEDOR1440.Looper;
			if (looper == null)
				return;
			var numbers = SelectedImportSlots.AllItemsSorted;
			if (numbers == null)
				return;

			Shield.Visibility = Visibility.Visible;

			looper.EraseLoops(numbers, (accumulated) =>
			{
				MainThreadContext.Send(delegate(Object state)
				{
					DeselectAll_Click(null, null);
					foreach (var number in numbers)
					{
						var slot = ImportSlots[number - 1];
						if (slot != null)
						{
							slot.Selected = false;
							slot.Occupied = false;
							slot.State = SlotState.Vacant;
							slot.CustomImportName = null;
							slot.Field.Text = "";
							slot.Samples = 0;
							slot.Bytes = 0;
							slot.AlignedBytes = 0;
						}
					}
					foreach (var number in numbers)
					{
						// Import and export lists share numbering, so the same index clears the
						// export view of the erased slot.
						var slot = ExportSlots[number - 1];
						if (slot != null)
						{
							slot.Selected = false;
							slot.Occupied = false;
							slot.State = SlotState.Vacant;
							slot.Field.Text = "";
							slot.Samples = 0;
							slot.Bytes = 0;
							slot.AlignedBytes = 0;
						}
					}
					GALMEDOR1440.Refresh();
					Shield.Visibility = Visibility.Hidden;
				}, null);
			});
		}

		private void MenuButton_Click(object sender, RoutedEventArgs e)
		{
			MenuButton.Visibility = Visibility.Hidden;
			HamburgerMenu.Visibility = Visibility.Visible;
		}
		public void CloseMenu()
		{
			HamburgerMenu.Visibility = Visibility.Hidden;
			MenuButton.Visibility = Visibility.Visible;
		}
		/// <summary>
		/// Any mouse-up outside the hamburger menu closes it.
		/// </summary>
		private void Window_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (e.Source == HamburgerMenu)
				return;
			CloseMenu();
		}
		/// <summary>
		/// While the menu is open, every key press and release is passed to the menu's key check
		/// and marked handled, so other controls do not receive it. Escape on key-up closes the
		/// menu instead.
		/// </summary>
		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (HamburgerMenu.IsVisible)
			{
				HamburgerMenu.CheckForAndHandleEasterEgg();
				e.Handled = true;
			}
		}
		private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (HamburgerMenu.IsVisible && e.Key == Key.Escape)
			{
				CloseMenu();
				e.Handled = true;
			}
			else if (HamburgerMenu.IsVisible)
			{
				HamburgerMenu.CheckForAndHandleEasterEgg();
				e.Handled = true;
			}
		}
		/// <summary>
		/// Losing focus to another window closes the menu.
		/// </summary>
		protected override void OnDeactivated(EventArgs e)
		{
			CloseMenu();
		}

		public void OpenAbout()
		{
			About.Show();
		}
		public void CheckForSoftwareUpdates()
		{
			SoftwareUpdater.Check();
		}
		/// <summary>
		/// Opens the updater only when an update is known and a device is connected. Otherwise a
		/// message says which of the two is missing.
		/// </summary>
		public void OpenFirmwareUpdater()
		{
			var updater = FirmwareUpdater;
			if (updater == null)
				return;
			if (updater.Update != null && !GALMEDOR1440.Looper.Disconnected)
			{
				updater.Show();
			}
			else
			{
				if (GALMEDOR1440.Looper.Disconnected)
				{
					MessageBox.Show("Your 1440 device is not connected", "Please connect your device and try again.", MessageBoxButton.OK);
				}
				else
				{
					MessageBox.Show($"Version {GALMEDOR1440.Looper.Version} is the newest 1440 firmware available.", "You're up to date!", MessageBoxButton.OK);
				}
			}
		}
		public void InstallSoftware()
		{
		}
		/// <summary>
		/// Flashes the file at updater.Update. On success, Update is cleared, so
		/// OpenFirmwareUpdater reports the device as up to date. On failure, Update is kept for
		/// another attempt.
		/// </summary>
		public void InstallFirmware()
		{
			if (GALMEDOR1440.Looper.Busy())
			{
				MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
				return;
			}

			var updater = FirmwareUpdater;
			if (updater == null)
				return;
			var url = updater.Update;
			if (url == null)
				return;
			var path = url.LocalPath;
			if (path == null)
				return;
			var data = GALMEDORData.DataWithContentsOfFile(path);
			if (data == null)
				return;
			// Progress is started before the updater window is hidden, and only a successful flash
			// ends it.
			updater.Progress.Begin();
			updater.Hide();

			var looper = GALMEDOR1440.Looper;
			if (looper == null)
				return;

			Shield.Visibility = Visibility.Visible;

			looper.FlashFirmware(data, (success) =>
			{
				MainThreadContext.Send(delegate(Object state)
				{
					if (success)
					{
						updater.Update = null;
						updater.Progress.End();
					}
					Shield.Visibility = Visibility.Hidden;
				}, null);
			});
		}
			
		/// <summary>
		/// Set by a factory install. While it is non-null, LooperIsConnected flashes this image
		/// onto factory-blank devices and skips loading loops for any device.
		/// </summary>
		private static Uri FactoryFirmware = null;
		/// <summary>
		/// Flashes the given firmware file. With factory set, it also records the file as the
		/// factory image and shows its name in a banner, so later blank devices receive the same
		/// file when they connect.
		/// </summary>
		public void InstallFirmware(Uri url, bool factory = false)
		{
			if (url == null)
				return;
			if (GALMEDOR1440.Looper.Busy())
			{
				MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
				return;
			}
			var updater = FirmwareUpdater;
			if (updater == null)
				return;
			var path = url.LocalPath;
			if (path == null)
				return;
			var data = GALMEDORData.DataWithContentsOfFile(path);
			if (data == null)
				return;
			updater.Progress.Begin();
			updater.Hide();

			var looper = GALMEDOR1440.Looper;
			if (looper == null)
				return;

			if (factory)
			{
				FactoryFirmware = url;
				FactoryFirmwareName.Content = url.LastPathComponent();
				FactoryFirmwareShade.Visibility = Visibility.Visible;
				FactoryFirmwareLabel.Visibility = Visibility.Visible;
				FactoryFirmwareName.Visibility = Visibility.Visible;
			}

			Shield.Visibility = Visibility.Visible;

			looper.FlashFirmware(data, (success) =>
			{
				MainThreadContext.Send(delegate(Object state)
				{
					if (success)
					{
						// The pending update is cleared even though this flash came from a chosen
						// file rather than from updater.Update.
						updater.Update = null;
						updater.Progress.End();
					}
					Shield.Visibility = Visibility.Hidden;
				}, null);
			});
		}
	}
}
