/*
 * Bundles the callbacks a Slot raises to its owner, each set once in the constructor. Slot passes
 * true with each checkbox change, and it calls ExportAboutToBeRemoved while Exporting is still set
 * and ExportRemoved after clearing it. Dropped files are handed on as a list of paths. Slot picks
 * its SlotContext from whether its name starts with "Export".
 */
using System;
using System.Collections.Generic;

namespace GALMEDOR
{
	public enum SlotContext { Import, Export }
	public enum SlotState { Vacant, Occupied }

	public class SlotDelegate
	{
		public readonly Action<Slot, bool> CheckboxStateChangedForImportSlot;
		public readonly Action<Slot> NameEditingShouldBeginForSlot;
		public readonly Action<Slot> NameEditingEndedForSlot;
		public readonly Action<Slot> ButtonClickedForExportSlot;
		public readonly Action<Slot> ExportAboutToBeRemoved;
		public readonly Action<Slot> ExportRemoved;
		public readonly Func<byte, SlotContext, Slot> DownstreamSlot;
		public readonly Action<Slot, List<String>> ReceivedDroppedFilesForExportSlot;

		public SlotDelegate(Action<Slot, bool> checkboxStateChanged, Action<Slot> nameEditingShouldBegin, Action<Slot> nameEditingEnded, Action<Slot> buttonClicked, Action<Slot> exportAboutToBeRemoved, Action<Slot> exportRemoved, Func<byte, SlotContext, Slot> downstreamSlot, Action<Slot, List<String>> receivedDroppedFiles)
		{
			CheckboxStateChangedForImportSlot = checkboxStateChanged;
			NameEditingShouldBeginForSlot = nameEditingShouldBegin;
			NameEditingEndedForSlot = nameEditingEnded;
			ButtonClickedForExportSlot = buttonClicked;
			ExportAboutToBeRemoved = exportAboutToBeRemoved;
			ExportRemoved = exportRemoved;
			DownstreamSlot = downstreamSlot;
			ReceivedDroppedFilesForExportSlot = receivedDroppedFiles;
		}
	}
}
