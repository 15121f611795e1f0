using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace GALMEDOR.Misc
{
	public static class Extensions
	{
		public static void RemoveAll<K, V>(this Dictionary<K, V> dictionary)
		{
			dictionary.Clear();
		}

		public static string LastPathComponent(this Uri url)
		{
			return Path.GetFileName(url.LocalPath);
		}

		/// <summary>
		/// A field that isn't editable takes neither typing nor focus.
		/// </summary>
		public static void SetEditable(this TextBox field, bool editable)
		{
			field.IsReadOnly = !editable;
			field.Focusable = editable;
		}
	}
}
