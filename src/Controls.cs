/*
 * Button and text controls whose look is set in code. NamedButton takes its caption from its
 * x:Name, TabButton bolds itself while selected, and the menu button and the warning set their
 * content when they are built.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace GALMEDOR
{
	/// <summary>
	/// A button that shows the words of its x:Name, less "Button": SelectAll shows "Select All".
	/// </summary>
	public class NamedButton: Button
	{
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			// Strips a trailing "Button" or "TabButton", then inserts a space at each change from
			// lower to upper case: "ImportTabButton" becomes "Import".
			Content = Regex.Replace(Regex.Replace(Name, "(Tab)?Button$", ""), "(?<=[a-z])(?=[A-Z])", " ");
		}
	}

	public class LowerButton: NamedButton
	{
	}

	public class MassSelectionButton: NamedButton
	{
	}

	public class TabButton: NamedButton
	{
		bool selected;

		public bool Selected
		{
			get { return selected; }
			set { selected = value; FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
		}
	}

	public class MenuButton: Button
	{
		public MenuButton()
		{
			Content = "\u2630";
		}
	}

	public class Warning: TextBlock
	{
		public Warning()
		{
			Text = "The queued exports will overwrite loops on the 1440.";
			Foreground = System.Windows.Media.Brushes.Firebrick;
		}
	}
}
