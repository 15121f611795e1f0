using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using GALMEDOR.Misc;

namespace GALMEDOR
{
	/// <summary>
	/// One loop slot of the import or the export grid. Its look follows Occupied, Selected and
	/// Exporting.
	/// </summary>
	public partial class Slot: UserControl
	{
		public SlotDelegate Delegate;
		public SlotState State;
		public string DefaultName;
		public string CustomImportName;
		public uint Samples;
		public uint Bytes;
		public uint AlignedBytes;
		public bool Exported;

		SlotContext Context;
		bool occupied;
		bool selected;
		Uri exporting;
		string name;

		public Slot()
		{
			InitializeComponent();
		}

		public uint Number => uint.Parse(Tag.ToString());

		public bool Occupied
		{
			get { return occupied; }
			set { occupied = value; Sync(); }
		}
		public bool Selected
		{
			get { return selected; }
			set { selected = value; Sync(); }
		}
		public Uri Exporting
		{
			get { return exporting; }
			set { exporting = value; Sync(); }
		}

		/// <summary>
		/// The name field's text as a plain string, which the import reads off the UI thread. It
		/// hides FrameworkElement's Name, so x:Name sets it first, and that tells the grid the slot
		/// is in.
		/// </summary>
		public new string Name
		{
			get { return name; }
			set
			{
				if (name == null)
				{
					Context = value.StartsWith("Export") ? SlotContext.Export : SlotContext.Import;
					var import = Context == SlotContext.Import;
					Checkbox.Visibility = import ? Visibility.Visible : Visibility.Collapsed;
					ChooseButton.Visibility = import ? Visibility.Collapsed : Visibility.Visible;
					AllowDrop = !import;
					if (!import)
					{
						Field.SetEditable(false);
					}
					Sync();
				}
				name = value;
			}
		}

		public void Sync()
		{
			Checkbox.IsEnabled = occupied;
			Checkbox.IsChecked = selected;
			Background = Context == SlotContext.Import && selected ? SystemColors.InactiveSelectionHighlightBrush : Brushes.Transparent;
			Field.Foreground = occupied ? SystemColors.ControlTextBrush : SystemColors.GrayTextBrush;
			RemoveButton.Visibility = exporting == null ? Visibility.Collapsed : Visibility.Visible;
			ExportName.Text = exporting?.LastPathComponent();
		}

		void Checkbox_Click(object sender, RoutedEventArgs e)
		{
			Selected = Checkbox.IsChecked == true;
			Delegate.CheckboxStateChangedForImportSlot(this, true);
		}

		void Field_GotFocus(object sender, RoutedEventArgs e)
		{
			Delegate.NameEditingShouldBeginForSlot(this);
		}

		void Field_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!Field.IsReadOnly)
			{
				CustomImportName = Field.Text == DefaultName ? null : Field.Text;
			}
			Delegate.NameEditingEndedForSlot(this);
		}

		void Field_TextChanged(object sender, TextChangedEventArgs e)
		{
			Name = Field.Text;
		}

		/// <summary>
		/// Taken before the name field, which turns drops away while it is read-only.
		/// </summary>
		void Slot_PreviewDragOver(object sender, DragEventArgs e)
		{
			e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}

		void Slot_PreviewDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
			{
				Delegate.ReceivedDroppedFilesForExportSlot(this, new List<String>(files));
			}
		}

		void ChooseButton_Click(object sender, RoutedEventArgs e)
		{
			Delegate.ButtonClickedForExportSlot(this);
		}

		void RemoveButton_Click(object sender, RoutedEventArgs e)
		{
			Delegate.ExportAboutToBeRemoved(this);
			Exporting = null;
			Delegate.ExportRemoved(this);
		}
	}
}
