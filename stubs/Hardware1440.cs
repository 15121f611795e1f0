// Stand-in for the 1440 looper hardware: a folder is the device. It is plugged in while the folder
// exists; firmware.bin is the flashed image, whose first line is the firmware version (no file: the
// device is factory blank), and 01.pcm .. 20.pcm hold each loop's raw device audio.
using System;
using System.IO;

namespace GALMEDOR
{
	public class Hardware1440
	{
		readonly string Folder = Environment.GetEnvironmentVariable("GALMEDOR1440_FOLDER") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALMEDOR", "1440");

		string FirmwarePath => Path.Combine(Folder, "firmware.bin");
		string LoopPath(byte slot) => Path.Combine(Folder, $"{slot:00}.pcm");

		public bool Present => Directory.Exists(Folder);

		public string Firmware
		{
			get
			{
				if (!File.Exists(FirmwarePath))
					return null;
				using (var reader = new StreamReader(FirmwarePath))
				{
					return reader.ReadLine()?.Trim();
				}
			}
		}

		public void Flash(byte[] image)
		{
			if (!Present)
				throw new IOException("The 1440 is not connected.");
			using (var reader = new StreamReader(new MemoryStream(image)))
			{
				if (String.IsNullOrWhiteSpace(reader.ReadLine()))
					throw new IOException("This is not a 1440 firmware image.");
			}
			File.WriteAllBytes(FirmwarePath, image);
		}

		public uint LoopBytes(byte slot)
		{
			var file = new FileInfo(LoopPath(slot));
			return file.Exists ? (uint)file.Length : 0;
		}

		public Stream OpenLoop(byte slot, FileMode mode)
		{
			return new FileStream(LoopPath(slot), mode, mode == FileMode.Open ? FileAccess.Read : FileAccess.Write);
		}

		public void Erase(byte slot)
		{
			File.Delete(LoopPath(slot));
		}
	}
}
