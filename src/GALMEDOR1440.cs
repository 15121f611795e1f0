/*
 * A one-shot timer, rescheduled after each tick, polls Hardware1440 and reports only changes in
 * presence. The transfer methods share a counter that Busy reads and a lock that serializes their
 * workers, and each passes its running total to its completion. Loops instead reads slot sizes
 * synchronously on the caller's thread. Initialize must run before Looper or Refresh is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using GALMEDOR.Misc;

namespace GALMEDOR
{
	/// <summary>
	/// The 1440's driver. It watches for the device and runs every transfer on a worker thread,
	/// one at a time. Connection, version and state reports go to the delegate through the
	/// context of the thread that called Initialize; transfer callbacks come from the worker.
	/// </summary>
	public class GALMEDOR1440
	{
		const byte SLOTS = 20;
		const int CHUNK = 64 * 1024;
		const int WATCHINTERVAL = 250;

		public static GALMEDOR1440 Looper { get; private set; }

		readonly GALMEDOR1440Delegate Delegate;
		readonly SynchronizationContext Context;
		readonly Hardware1440 Device = new Hardware1440();
		readonly Timer Watch;
		readonly object TransferLock = new object();
		/// <summary>
		/// Counts transfers that are queued or running. It is raised before the worker starts, so
		/// Busy is already true when a transfer method returns.
		/// </summary>
		int Transfers;

		/// <summary>
		/// Starts true, so the first tick that finds the device counts as a change and reports it.
		/// </summary>
		public bool Disconnected { get; private set; } = true;
		public String Version { get; private set; }
		public bool FactoryBlank => Version == null;

		GALMEDOR1440(GALMEDOR1440Delegate callbacks)
		{
			Delegate = callbacks;
			Context = SynchronizationContext.Current;
			Watch = new Timer(WatchDevice);
			// The first check fires at once. WatchDevice reschedules itself each time, so ticks
			// never overlap.
			Watch.Change(0, Timeout.Infinite);
		}

		public static void Initialize(GALMEDOR1440Delegate callbacks, object owner)
		{
			Looper = new GALMEDOR1440(callbacks);
		}

		public static void Refresh()
		{
			var looper = Looper;
			looper.Loops((loops) =>
			{
				looper.Report(() => looper.Delegate.LooperInternalStateChanged(new Dictionary<string, object>(){ { "loops", loops } }));
			});
		}

		public bool Busy()
		{
			return Volatile.Read(ref Transfers) > 0;
		}

		public void Shutdown()
		{
			Watch.Dispose();
		}

		public void Loops(Action<Dictionary<int, object>> completion)
		{
			var loops = new Dictionary<int, object>();
			for (byte slot = 1; slot <= SLOTS; slot++)
			{
				var bytes = Device.LoopBytes(slot);
				if (bytes > 0)
				{
					loops.Add(slot, new Loop1440(bytes));
				}
			}
			completion(loops);
		}

		public void ImportLoops(List<byte> numbers, Action<uint, byte> progress, Action<Wave, byte> partialCompletion, Action<uint> completion)
		{
			uint accumulated = 0;
			Transfer(() =>
			{
				foreach (var number in numbers)
				{
					var audio = new MemoryStream();
					using (var loop = Device.OpenLoop(number, FileMode.Open))
					{
						// accumulated runs across all requested loops, so progress reports the
						// total so far, not the count for this loop.
						Copy(loop, audio, number, ref accumulated, progress);
					}
					partialCompletion(new Wave(audio.ToArray()), number);
				}
			}, () => completion(accumulated));
		}

		public void ExportLoops(Dictionary<byte, ExportInfo> loops, Action<uint, byte> progress, Action<uint, byte> partialCompletion, Action<uint> completion)
		{
			uint accumulated = 0;
			Transfer(() =>
			{
				foreach (var info in loops.Values)
				{
					// Taken before this loop so that partialCompletion gets this loop's bytes
					// alone: totals of 300 before and 500 after give 200.
					var before = accumulated;
					using (var file = File.OpenRead(info.Source.LocalPath))
					using (var loop = Device.OpenLoop(info.Destination, FileMode.Create))
					{
						// Skips the 44-byte header that Wave.WriteToFile writes, so only raw audio
						// reaches the slot.
						file.Seek(44, SeekOrigin.Begin);
						Copy(file, loop, info.Destination, ref accumulated, progress);
					}
					partialCompletion(accumulated - before, info.Destination);
				}
			}, () => completion(accumulated));
		}

		public void EraseLoops(List<byte> numbers, Action<uint> completion)
		{
			uint erased = 0;
			Transfer(() =>
			{
				foreach (var number in numbers)
				{
					Device.Erase(number);
					erased++;
				}
			}, () => completion(erased));
		}

		public void FlashFirmware(GALMEDORData data, Action<bool> completion)
		{
			var success = false;
			Transfer(() =>
			{
				Device.Flash(data.Bytes);
				var version = Version = Device.Firmware;
				// Set only if Flash and the version read both return; an exception leaves it false
				// for completion.
				success = true;
				Report(() => Delegate.LooperVersionRefresh(version));
			}, () => completion(success));
		}

		void Transfer(Action work, Action completion)
		{
			Interlocked.Increment(ref Transfers);
			new Thread(() =>
			{
				lock (TransferLock)
				{
					try
					{
						// IO and access failures end the work early, but completion still runs
						// with whatever totals had been reached.
						work();
					}
					catch (IOException)
					{
					}
					catch (UnauthorizedAccessException)
					{
					}
				}
				// Decremented before completion, so Busy is already false when the completion
				// callback runs.
				Interlocked.Decrement(ref Transfers);
				completion();
			}){ IsBackground = true }.Start();
		}

		static void Copy(Stream source, Stream destination, byte number, ref uint accumulated, Action<uint, byte> progress)
		{
			var buffer = new byte[CHUNK];
			int read;
			while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
			{
				destination.Write(buffer, 0, read);
				accumulated += (uint)read;
				progress(accumulated, number);
			}
		}

		void WatchDevice(object state)
		{
			var present = Device.Present;
			// Disconnected equal to present means the state just changed: true and true is a new
			// connection, false and false a removal.
			if (present == Disconnected)
			{
				Disconnected = !present;
				if (present)
				{
					var version = Version = Device.Firmware;
					Report(() =>
					{
						Delegate.LooperVersionRefresh(version);
						Delegate.LooperIsConnected(this);
					});
				}
				else
				{
					Version = null;
					Report(Delegate.LooperHasBeenDisconnected);
				}
			}
			try
			{
				// Shutdown disposes the timer, which makes this reschedule throw; catching that
				// exception ends the polling.
				Watch.Change(WATCHINTERVAL, Timeout.Infinite);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		void Report(Action report)
		{
			if (Context == null)
			{
				report();
			}
			else
			{
				Context.Post(delegate { report(); }, null);
			}
		}
	}
}
