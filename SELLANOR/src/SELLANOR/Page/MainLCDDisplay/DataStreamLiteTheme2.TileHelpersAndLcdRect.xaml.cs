/*
 * Refreshes one thumbnail tile in the image grid from its cached ImageData, and gives a cache
 * entry a packaged placeholder bitmap when its image failed. Tiles are RadioButtons in
 * UniformGrid_Img, matched to files by their Tag. Also holds a small integer rectangle struct.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GallaRo;
using GarraDor;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
	public partial class DataStreamLiteTheme2 : System.Windows.Controls.UserControl
	{
		// Helper method to update existing image display
		private void UpdateExistingImageDisplay(string filePath, ImageData cachedItem)
		{
			// A tile matches when its Tag equals filePath exactly; if none matches, nothing
			// changes.
			var radioButton = this.UniformGrid_Img.Children.OfType<RadioButton>()
				.FirstOrDefault(rb => (rb.Tag as string) == filePath);

			if (radioButton != null)
			{
				var grid = radioButton.Content as Grid;
				// If Content is not a Grid, the null-conditional count compares as false, so the
				// image step is skipped.
				if (grid?.Children.Count > 0)
				{
					var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
					if (image != null)
					{
						image.Source = cachedItem.Thumbnail;
						image.Stretch = System.Windows.Media.Stretch.Uniform;
					}
				}

				// Set even without an Image child; for "a.png" sized (640, 480) the second line
				// reads "Dimensions: 640x480".
				radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\nDimensions: {cachedItem.Dimensions.Item1}x{cachedItem.Dimensions.Item2}";
			}
		}

		// Helper method for failed image display
		private void ShowFailedImagePlaceholder(ImageData imageCacheItem)
		{
			var failPlaceholderUri = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
			var failPlaceholderImageSource = new BitmapImage();
			failPlaceholderImageSource.BeginInit();
			failPlaceholderImageSource.UriSource = failPlaceholderUri;
			failPlaceholderImageSource.CacheOption = BitmapCacheOption.OnLoad; // Force immediate caching
			failPlaceholderImageSource.EndInit();
			// Frozen bitmaps are read-only and can be shared across threads.
			failPlaceholderImageSource.Freeze();
			// Only the cache entry changes; a tile shows it once UpdateExistingImageDisplay runs.
			imageCacheItem.Thumbnail = failPlaceholderImageSource;
		}

		private struct LcdRect
		{
			public int X;
			public int Y;
			public int Width;
			public int Height;
		}
	}
}
