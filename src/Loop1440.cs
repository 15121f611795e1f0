/*
 * Sizes one slot's audio: 1202 bytes give 200 whole six-byte frames and 1200 aligned bytes.
 */
namespace GALMEDOR
{
	public class Loop1440
	{
		public const uint FRAMEBYTES = 6;

		public uint Bytes { get; }
		public uint Samples => Bytes / FRAMEBYTES;
		public uint AlignedBytes => Samples * FRAMEBYTES;

		public Loop1440(uint bytes)
		{
			Bytes = bytes;
		}
	}
}
