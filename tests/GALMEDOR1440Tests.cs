/*
 * xUnit tests that drive GALMEDOR1440 against a temporary folder, named in GALMEDOR1440_FOLDER,
 * which Hardware1440 treats as the device. Callbacks land on timer and worker threads, so reports
 * go into a blocking queue and completions into task sources, each awaited with a five-second
 * limit. Each test runs Connect first, since that creates the folder the watcher needs before it
 * reports a connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GALMEDOR;
using GALMEDOR.Misc;
using NAudio.Wave;
using Xunit;

public class GALMEDOR1440Tests: IDisposable
{
	readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	readonly BlockingCollection<string> Reports = new BlockingCollection<string>();

	public GALMEDOR1440Tests()
	{
		// Set before Initialize creates the Hardware1440, which reads the variable once when it is
		// built.
		Environment.SetEnvironmentVariable("GALMEDOR1440_FOLDER", Folder);
	}

	public void Dispose()
	{
		// Looper is static and outlives the test, so its timer is disposed here to stop its
		// polling.
		GALMEDOR1440.Looper?.Shutdown();
		if (Directory.Exists(Folder))
			Directory.Delete(Folder, true);
	}

	GALMEDOR1440 Connect(params byte[][] loops)
	{
		Directory.CreateDirectory(Folder);
		// The first line "1.0" becomes the reported version; each byte array becomes slot 1, 2 and
		// so on.
		File.WriteAllText(Path.Combine(Folder, "firmware.bin"), "1.0\nimage");
		for (var i = 0; i < loops.Length; i++)
			File.WriteAllBytes(Path.Combine(Folder, $"{i + 1:00}.pcm"), loops[i]);
		GALMEDOR1440.Initialize(new GALMEDOR1440Delegate(looper => Reports.Add("connected"), () => Reports.Add("disconnected"), status => Reports.Add("state"), version => Reports.Add($"version {version}")), null);
		// WatchDevice posts the version report before the connection report.
		Assert.Equal("version 1.0", NextReport());
		Assert.Equal("connected", NextReport());
		return GALMEDOR1440.Looper;
	}

	string NextReport()
	{
		Assert.True(Reports.TryTake(out var report, 5000));
		return report;
	}

	static T Await<T>(Action<Action<T>> start)
	{
		var done = new TaskCompletionSource<T>();
		start(done.SetResult);
		Assert.True(done.Task.Wait(5000));
		return done.Task.Result;
	}

	[Fact]
	public void ConnectListAndDisconnect()
	{
		var looper = Connect(new byte[600], new byte[1202]);
		var loops = Await<Dictionary<int, object>>(looper.Loops);
		Assert.Equal(new[] { 1, 2 }, loops.Keys);
		Assert.Equal(600u, ((Loop1440)loops[1]).Bytes);
		Assert.Equal(200u, ((Loop1440)loops[2]).Samples);
		// 1202 bytes hold 200 whole six-byte frames; AlignedBytes drops the two spare bytes.
		Assert.Equal(1200u, ((Loop1440)loops[2]).AlignedBytes);
		Directory.Delete(Folder, true);
		// The watcher notices the missing folder on a later tick.
		Assert.Equal("disconnected", NextReport());
		Assert.True(looper.Disconnected);
	}

	[Fact]
	public void ExportThenImport()
	{
		var looper = Connect();
		var source = Path.Combine(Folder, "mono.wav");
		using (var writer = new WaveFileWriter(source, new WaveFormat(22050, 16, 1)))
		{
			for (var i = 0; i < 22050; i++)
				writer.WriteSample((float)Math.Sin(i / 10.0) / 2);
		}
		var converted = Wave.ConvertAudioFile(source);
		using (var reader = new WaveFileReader(converted))
			Assert.Equal(new WaveFormat(44100, 24, 2), reader.WaveFormat);
		// Bytes counts audio only: the file length less the 44-byte header that ExportLoops skips.
		var info = new ExportInfo(new Uri(converted), 3, false, (uint)(new FileInfo(converted).Length - 44));

		uint progress = 0;
		var busy = true;
		var moved = Await<uint>(done => looper.ExportLoops(new Dictionary<byte, ExportInfo>() { { 3, info } }, (accumulated, number) => { progress = accumulated; busy &= looper.Busy(); }, (exported, number) => {}, done));
		Assert.Equal(info.Bytes, moved);
		Assert.Equal(info.Bytes, progress);
		// Every progress callback ran while the transfer counter was raised.
		Assert.True(busy);
		// Already false, because the counter drops before completion runs.
		Assert.False(looper.Busy());
		Assert.Equal(info.Bytes / 6, ((Loop1440)Await<Dictionary<int, object>>(looper.Loops)[3]).Samples);

		Wave imported = null;
		Await<uint>(done => looper.ImportLoops(new List<byte>() { 3 }, (accumulated, number) => {}, (wave, number) => imported = wave, done));
		var copy = Path.Combine(Folder, "copy.wav");
		imported.WriteToFile(copy);
		// Byte-identical because both files come from Wave.WriteToFile around the same audio.
		Assert.Equal(File.ReadAllBytes(converted), File.ReadAllBytes(copy));
		File.Delete(converted);
	}

	[Fact]
	public void Erase()
	{
		var looper = Connect(new byte[6], new byte[6]);
		Await<uint>(done => looper.EraseLoops(new List<byte>() { 1 }, done));
		Assert.Equal(new[] { 2 }, Await<Dictionary<int, object>>(looper.Loops).Keys);
	}

	[Fact]
	public void Flash()
	{
		var looper = Connect();
		var image = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		File.WriteAllText(image, "1.1\nimage");
		var data = GALMEDORData.DataWithContentsOfFile(image);
		File.Delete(image);
		Assert.True(Await<bool>(done => looper.FlashFirmware(data, done)));
		Assert.Equal("version 1.1", NextReport());
		Assert.Equal("1.1", looper.Version);
		Directory.Delete(Folder, true);
		// With the folder gone, Flash throws IOException, which Transfer swallows, so success
		// stays false.
		Assert.False(Await<bool>(done => looper.FlashFirmware(data, done)));
	}

	[Fact]
	public void Rules()
	{
		var text = Path.GetTempFileName();
		File.WriteAllText(text, "not audio");
		Assert.Null(Wave.ConvertAudioFile(text));
		File.Delete(text);

		var set = new GALMEDORSet() { 9, 2, 14 };
		var copy = set.Copy;
		set.Remove(2);
		// The copy keeps 2 after the original loses it, and it lists its items in ascending order.
		Assert.Equal(new List<byte>() { 2, 9, 14 }, copy.AllItemsSorted);
	}
}
