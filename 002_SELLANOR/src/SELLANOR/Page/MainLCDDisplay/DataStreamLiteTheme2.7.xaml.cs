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
		private async void LoadVideosFile(string filePath)
		{ 
			// Gives the player a moment to report its natural size; if it is not ready yet, both
			// values can still be zero.
			await Task.Delay(100);

			int videoWidth = mediaPlayer.NaturalVideoWidth;
			int videoHeight = mediaPlayer.NaturalVideoHeight;

			// Widths under 10 or over 480 are replaced by 480 only when the height is exactly 480;
			// any other pair is used as reported.
			if (videoWidth < 10 || videoWidth > 480)
			{
				if (videoHeight == 480)
				{
					// VCD D1
					videoWidth = 480;
				}
			}

			// Skip thumbnail generation for oversized videos
			if (videoWidth > 1921 || videoHeight > 1081)
			{
				Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Resolution too large ({videoWidth}x{videoHeight}), skip thumbnail.");
				  
				// UI elements and the cache item are updated on the dispatcher thread, as in the
				// success path.
				await Dispatcher.InvokeAsync(() =>
				{
					var failPlaceholderUri = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
					var failPlaceholderImageSource = new BitmapImage();
					failPlaceholderImageSource.BeginInit();
					failPlaceholderImageSource.UriSource = failPlaceholderUri;
					failPlaceholderImageSource.EndInit();
					
					// Set thumbnail as generic placeholder for oversized videos
					videoCacheItem.Thumbnail = failPlaceholderImageSource;
					// The real size is kept even though no thumbnail is drawn, so the tooltip can
					// show why it was skipped.
					videoCacheItem.Dimensions = (videoWidth, videoHeight);
					videoCacheItem.Duration = TimeSpan.Zero; // No duration stored for oversized videos
					videoCacheItem.IsDataLoaded = true; // Mark as loaded in cache
					videoCacheItem.IsResolutionTooLarge = true; // Mark that thumbnail generation was skipped due to resolution

					// Buttons are matched by their Tag holding the file path; if no button
					// matches, only the cache is updated.
					var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
						.FirstOrDefault(rb => (rb.Tag as string) == filePath);

					if (radioButton != null)
					{
						var grid = radioButton.Content as Grid;
						if (grid != null && grid.Children.Count > 0)
						{
							var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
							if (image != null)
							{
								image.Source = videoCacheItem.Thumbnail;
							}
						}

						// Update tooltip to show oversized video info
						radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
											 $"Resolution too large: {videoWidth}x{videoHeight} (skipped)";
					}
				});

				// The player is closed here because this path returns before the close in the
				// finally block below.
				mediaPlayer.Close();
				return;
			} 

			// Fits the frame inside a maxDimension square while keeping aspect ratio; for example,
			// with maxDimension 160 a 1920x1080 clip gives scale 0.0833 and a 160x90 thumbnail.
			// Width or height of zero would make the scale infinite.
			var scale = Math.Min((double)maxDimension / videoWidth, (double)maxDimension / videoHeight);
			var scaledWidth = (int)(videoWidth * scale);
			var scaledHeight = (int)(videoHeight * scale);

			var videoDuration = mediaPlayer.NaturalDuration.HasTimeSpan ? mediaPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;

			// The frame is taken one fifth into the clip, so a 60 second video is sampled at 12
			// seconds. An unknown duration gives zero and samples the first frame.
			double positionMs = videoDuration.TotalMilliseconds / 5.0; // 20% of video duration

			// Seek to specified position
			mediaPlayer.Position = TimeSpan.FromMilliseconds(positionMs);

			// Lets the seek settle before drawing, otherwise the captured frame may still be the
			// old position.
			await Task.Delay(200);

			var renderTargetBitmap = new RenderTargetBitmap(scaledWidth, scaledHeight, 96, 96, PixelFormats.Default);

			// Create a new DrawingVisual to render the video frame
			var drawingVisual = new DrawingVisual();
			using (var dc = drawingVisual.RenderOpen())
			{
				dc.DrawVideo(mediaPlayer, new System.Windows.Rect(0, 0, scaledWidth, scaledHeight));
			}

			renderTargetBitmap.Render(drawingVisual);
			// Frozen so the bitmap can be handed to the dispatcher thread and converted there.
			renderTargetBitmap.Freeze();
			
			await Dispatcher.InvokeAsync(() => 
			{
				try
				{ 
					// Call the conversion function and assign the result to the property.
					videoCacheItem.Thumbnail = this.ConvertRenderTargetBitmapToBitmapImage(renderTargetBitmap);
					videoCacheItem.Dimensions = (videoWidth, videoHeight);
					videoCacheItem.Duration = videoDuration;
					videoCacheItem.IsDataLoaded = true; // <-- Mark as loaded in cache
					videoCacheItem.IsResolutionTooLarge = false; // Reset resolution limit flag
					 
					Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Success ({scaledWidth}x{scaledHeight} : {videoDuration})");

					var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
						.FirstOrDefault(rb => (rb.Tag as string) == filePath);

					if (radioButton != null)
					{
						var grid = radioButton.Content as Grid;
						if (grid != null && grid.Children.Count > 0)
						{
							var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
							if (image != null)
							{
								image.Source = videoCacheItem.Thumbnail;
							}
						}

						// Update tooltip with file info
						radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(filePath)}\n" +
											 $"Dimensions: {videoCacheItem.Dimensions.Item1}x{videoCacheItem.Dimensions.Item2}\n" +
											 $"Duration: {videoCacheItem.Duration}";
					}
				}
				finally 
				{
					// Runs even if conversion or the UI update throws, so the player is never left
					// open on the success path.
					mediaPlayer.Close(); // Clean up the media player
				}
			}); 		
		}

		/// <summary>
		/// Marks the item as loaded so it is not retried, and shows the failure image in its
		/// button.
		/// </summary>
		private async void MediaPlayer_EncounteredError(object sender, ExceptionEventArgs e)
		{
			Console.WriteLine($"{OEMManager.Current.APP_NAME}: Album:LoadVideosFile({filePath}) : Failed to load video: {e.ErrorException.Message}");			

			// Update the thumbnail to a placeholder
			var failPlaceholderUri = new Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
			var failPlaceholderImageSource = new BitmapImage();
			failPlaceholderImageSource.BeginInit();
			failPlaceholderImageSource.UriSource = failPlaceholderUri;
			failPlaceholderImageSource.EndInit();
			videoCacheItem.Thumbnail = failPlaceholderImageSource;
			videoCacheItem.IsDataLoaded = true; // Mark as loaded in cache

			var radioButton = UniformGrid_Mp4.Children.OfType<RadioButton>()
				.FirstOrDefault(rb => (rb.Tag as string) == filePath);
			 
			if (radioButton != null)
			{
				var grid = radioButton.Content as Grid;
				if (grid != null && grid.Children.Count > 0)
				{
					var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
					if (image != null)
					{
						image.Source = videoCacheItem.Thumbnail;
					}
				}
			}

			CleanupMediaPlayer(mediaPlayer);
		}

		public async Task LoadImageFiles(string folderPath)
		{
			var supportedExtensions = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.bmp" };
			// Each pattern is searched separately, so Distinct drops a file matched by more than
			// one pattern.
			var imageFiles = await Task.Run(() => supportedExtensions.SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly)).Distinct().ToList());
			
			// Clear existing UI first
			await Dispatcher.InvokeAsync(() =>
			{
				imageCollection.Clear();
				this.UniformGrid_Img.Children.Clear();
			});
			
			// Create RadioButtons with cached thumbnails or placeholders
			foreach (var file in imageFiles)
			{
				// Only files already in the cache get a button; files found on disk without a
				// cache entry are skipped.
				if (this.imageCache.TryGetValue(file, out var imageData))
				{
					await Dispatcher.InvokeAsync(() => AddImageProgressively(file, imageData));
				}
			}
		}

		private async Task AddImageWithProgressiveLoadingAsync(string file)
		{ 
			// The semaphore limits how many thumbnails load at once, and the release in finally
			// keeps it from leaking a slot when loading throws.
			await semaphore.WaitAsync();
			try
			{
				// Items already loaded are skipped, so calling this twice for one file decodes it
				// only once.
				if (this.imageCache.TryGetValue(file, out var imageData) && !imageData.IsDataLoaded)
				{
					// Decoding runs off the UI thread; only the button update goes back to the
					// dispatcher.
					await Task.Run(() => LoadImageFile(file, imageData, 80));
					await Dispatcher.InvokeAsync(() =>
					{
						var radioButton = this.UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => (rb.Tag as string) == file);
						if (radioButton != null)
						{
							var grid = radioButton.Content as Grid;
							if (grid != null && grid.Children.Count > 0)
							{
								var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
								if (image != null)
								{
									image.Source = imageData.Thumbnail;
								}
							}
							radioButton.ToolTip = $"Filename: {System.IO.Path.GetFileName(file)}\nDimensions: {imageData.Dimensions.Item1}x{imageData.Dimensions.Item2}";
						}
					});
				}
			}
			finally
			{
				semaphore.Release();
			}
		}

		private void AddImageProgressively(string file, ImageData imageData)
		{
			var radioButton = this.UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(rb => (rb.Tag as string) == file);
			// A new button is made only when none exists for this path, so repeated calls update
			// in place instead of adding duplicates.
			if (radioButton == null)
			{
				var image = new System.Windows.Controls.Image
				{
					Source = imageData.IsDataLoaded ? imageData.Thumbnail : placeholderImageSource
				};
				this.AddContentToUniformGrid(UniformGrid_Img, image, 1, file, false);
			}
			else
			{
				// Update existing image if it's now loaded
				if (imageData.IsDataLoaded)
				{
					var grid = radioButton.Content as Grid;
					if (grid != null && grid.Children.Count > 0)
					{
						var existingImage = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
						if (existingImage != null)
						{
							existingImage.Source = imageData.Thumbnail;
						}
					}
				}
			}
			// Keeps imageCollection free of duplicates when the same item is passed again.
			if (!imageCollection.Contains(imageData))
			{
				imageCollection.Add(imageData);
			}
		}

		// Helper method to update existing image display
		private void UpdateExistingImageDisplay(string filePath, ImageData cachedItem)
		{
			var radioButton = this.UniformGrid_Img.Children.OfType<RadioButton>()
				.FirstOrDefault(rb => (rb.Tag as string) == filePath);

			if (radioButton != null)
			{
				var grid = radioButton.Content as Grid;
				if (grid?.Children.Count > 0)
				{
					var image = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
					if (image != null)
					{
						image.Source = cachedItem.Thumbnail;
						image.Stretch = System.Windows.Media.Stretch.Uniform;
					}
				}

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
			// OnLoad reads the image at EndInit, which lets it be frozen and shared across
			// threads.
			failPlaceholderImageSource.CacheOption = BitmapCacheOption.OnLoad; // Force immediate caching
			failPlaceholderImageSource.EndInit();
			failPlaceholderImageSource.Freeze();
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
