/*
 * Holds the four callbacks GALMEDOR1440 reports through, each fixed at construction. The version
 * callback may receive null for a factory-blank device. The state callback receives a dictionary
 * whose "loops" entry maps slot numbers to Loop1440.
 */
using System;
using System.Collections.Generic;

namespace GALMEDOR
{
	public class GALMEDOR1440Delegate
	{
		public readonly Action<GALMEDOR1440> LooperIsConnected;
		public readonly Action LooperHasBeenDisconnected;
		public readonly Action<Dictionary<string, object>> LooperInternalStateChanged;
		public readonly Action<String> LooperVersionRefresh;

		public GALMEDOR1440Delegate(Action<GALMEDOR1440> connected, Action disconnected, Action<Dictionary<string, object>> stateChanged, Action<String> versionRefresh)
		{
			LooperIsConnected = connected;
			LooperHasBeenDisconnected = disconnected;
			LooperInternalStateChanged = stateChanged;
			LooperVersionRefresh = versionRefresh;
		}
	}
}
