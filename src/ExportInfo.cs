using System;

namespace GALMEDOR
{
	/// <summary>
	/// One queued export: the audio file to read, the 1440 slot to write, its audio byte count, and
	/// a settable Occupied flag.
	/// </summary>
	public class ExportInfo
	{
		public Uri Source { get; }
		public byte Destination { get; }
		public bool Occupied { get; set; }
		public uint Bytes { get; }

		public ExportInfo(Uri source, byte destination, bool occupied, uint bytes)
		{
			Source = source;
			Destination = destination;
			Occupied = occupied;
			Bytes = bytes;
		}
	}
}
