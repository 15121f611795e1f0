using System;
using System.IO;
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GALMEDOR
{
	/// <summary>
	/// Audio as the 1440 stores it: 44100 Hz, 24-bit, stereo PCM.
	/// </summary>
	public class Wave
	{
		public const int RATE = 44100;
		public const string SupportedFormatsFilter = "Audio files (*.wav, *.aif, *.aiff)|*.wav;*.aif;*.aiff";

		readonly byte[] Audio;

		public Wave(byte[] audio)
		{
			Audio = audio;
		}

		public int Length => Audio.Length;

		/// <summary>
		/// Writes a WAV file with the plain 44-byte header that the export sizes assume.
		/// </summary>
		public void WriteToFile(string path)
		{
			using (var writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				writer.Write(36 + Audio.Length);
				writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)2);
				writer.Write(RATE);
				writer.Write(RATE * (int)Loop1440.FRAMEBYTES);
				writer.Write((short)Loop1440.FRAMEBYTES);
				writer.Write((short)24);
				writer.Write(Encoding.ASCII.GetBytes("data"));
				writer.Write(Audio.Length);
				writer.Write(Audio);
			}
		}

		/// <summary>
		/// Converts a WAV or AIFF file to the device's format, in a new temporary file. Null when
		/// the file can't be read as audio.
		/// </summary>
		public static string ConvertAudioFile(string path)
		{
			try
			{
				var extension = Path.GetExtension(path).ToLowerInvariant();
				using (WaveStream reader = extension == ".aif" || extension == ".aiff" ? (WaveStream)new AiffFileReader(path) : new WaveFileReader(path))
				{
					var samples = reader.ToSampleProvider();
					if (samples.WaveFormat.Channels > 2)
						return null;
					if (samples.WaveFormat.Channels == 1)
						samples = new MonoToStereoSampleProvider(samples);
					if (samples.WaveFormat.SampleRate != RATE)
						samples = new WdlResamplingSampleProvider(samples, RATE);
					var pcm = new SampleToWaveProvider24(samples);
					var audio = new MemoryStream();
					var buffer = new byte[pcm.WaveFormat.AverageBytesPerSecond];
					int read;
					while ((read = pcm.Read(buffer, 0, buffer.Length)) > 0)
					{
						audio.Write(buffer, 0, read);
					}
					var file = Path.GetTempFileName();
					new Wave(audio.ToArray()).WriteToFile(file);
					return file;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
