/*
 * Holds a whole file's bytes. The only way to build one is DataWithContentsOfFile, which returns
 * null on any read failure.
 */
using System;
using System.IO;

namespace GALMEDOR.Misc
{
	public class GALMEDORData
	{
		public byte[] Bytes { get; }

		GALMEDORData(byte[] bytes)
		{
			Bytes = bytes;
		}

		public static GALMEDORData DataWithContentsOfFile(string path)
		{
			try
			{
				return new GALMEDORData(File.ReadAllBytes(path));
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
