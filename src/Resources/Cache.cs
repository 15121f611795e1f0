/*
 * Builds three solid-colour 1×1 images once, when the class is first used. Freezing them makes
 * them read-only and usable from any thread.
 */
using System.Windows;
using System.Windows.Media;

namespace GALMEDOR.Resources
{
	public static class Cache
	{
		public static readonly ImageSource MeterBarRed = Bar(Colors.Firebrick);
		public static readonly ImageSource MeterBarOrange = Bar(Colors.Orange);
		public static readonly ImageSource MeterBarGreen = Bar(Colors.ForestGreen);

		static ImageSource Bar(Color color)
		{
			var image = new DrawingImage(new GeometryDrawing(new SolidColorBrush(color), null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
			image.Freeze();
			return image;
		}
	}
}
