/*
 * Nested helpers for the DataTheme2 control, each holding a reference to the owning control.
 * OverlayState and InforSelection are plain value bags. ImageThumbnailUpdater finds the tile in
 * UniformGrid_Img whose Tag equals a file path and shows that file's cached thumbnail on it, or
 * swaps in a placeholder image. HookApiCommand runs one step chosen by an api code: it sends a
 * background image or video to the LCD through the owner's messenger, starts a local preview, or
 * restarts CpuId_Start. PlayCallbackFilter supplies LINQ-style predicates that compare
 * MyLCDPlayData entries by processSN and sendTime.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Drawing.Color;
using ColorBlend = System.Drawing.Drawing2D.ColorBlend;
using ComboBox = System.Windows.Controls.ComboBox;
using ErrorEventArgs = System.IO.ErrorEventArgs;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;
using UserControl = System.Windows.Controls.UserControl;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay;

/// <summary>
///     DataTheme2.xaml 的交互逻辑
/// </summary>
public partial class DataTheme2 : UserControl
{
    /// <summary>
    /// Being a struct, assigning an OverlayState copies every field; owner is a reference, so all
    /// copies still point to the same control.
    /// </summary>
    private struct OverlayState
    {
        public DataTheme2 owner;
        public string DTitA;
        public string DDatA;
        public string DUitA;
        public int Ra;
        public int Ga;
        public int Ba;
        public string DTitB;
        public string DDatB;
        public string DUitB;
        public int Rb;
        public int Gb;
        public int Bb;
        public string DDatD;
        public string DUitD;
        public string DTitC;
        public string DDatC;
        public string DUitC;
        public int Rc;
        public int Gc;
        public int Bc;
    }



    /// <summary>
    /// Assigning it copies the fields, but owner and the brush C are references shared by every
    /// copy.
    /// </summary>
    private struct InforSelection
    {
        public string DriveName;
        public int Devices;
        public int Sensors;
        public string S;
        public SolidColorBrush C;
        public DataTheme2 owner;
    }


    /// <summary>
    /// Set owner, filePath and imageCacheItem before calling either method; filePath is both the
    /// tile lookup key and the source of the tooltip's file name.
    /// </summary>
    private sealed class ImageThumbnailUpdater
    {
        public DataTheme2 owner;

        public string filePath;

        public ImageData imageCacheItem;

        public Func<RadioButton, bool> isTileForFile;

        internal void ShowThumbnailOnTile()
        {
                    // The ?? assignment builds the predicate on first use and keeps it in
                    // isTileForFile; if no tile matches, FirstOrDefault gives null and nothing
                    // changes, and if several match only the first is updated.
                    RadioButton radioButton = owner.UniformGrid_Img.Children.OfType<RadioButton>().FirstOrDefault(isTileForFile ?? (isTileForFile = IsTileForFile));
                    if (radioButton != null)
                    {
                        // The tile's Content must be a Grid holding an Image; otherwise the
                        // thumbnail is skipped but the tooltip below is still set.
                        Image image = (radioButton.Content as Grid)?.Children.OfType<Image>()
                            .FirstOrDefault();
                        if (image != null)
                        {
                            image.Source = imageCacheItem.Thumbnail;
                            image.Stretch = Stretch.Uniform;
                        }

                        // For a filePath ending in a.png with Dimensions (800, 600), the tooltip
                        // reads "Filename: a.png", a line break, then "Dimensions: 800x600".
                        radioButton.ToolTip =
                            "Filename: " + Path.GetFileName(filePath) + "\n" + string.Format("Dimensions: {0}x{1}",
                                imageCacheItem.Dimensions.Item1, imageCacheItem.Dimensions.Item2);
                    }
        }

        internal bool IsTileForFile(RadioButton rb)
        {
            // A Tag that is not a string becomes null here, so it matches only when filePath is
            // also null.
            return rb.Tag as string == filePath;
        }



        /// <summary>
        /// With OnLoad the resource is read completely during EndInit, and Freeze makes the bitmap
        /// usable from threads other than the one that created it.
        /// </summary>
        internal void UsePlaceholderThumbnail()
        {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new
                Uri("pack://application:,,,/Img/Common/FAIL_placeholder.png");
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            imageCacheItem.Thumbnail = bitmapImage;
        }
    }



    /// <summary>
    /// The api checks are separate ifs, so only the branch for that code runs, but the
    /// InformationUi_List check below runs for every code.
    /// </summary>
    private sealed class HookApiCommand
    {
        public int api;

        public DataTheme2 owner;

        public int page;

        internal void Run()
        {
            ProcessApi();
        }

        /// <summary>
        /// As an async void method it cannot be awaited; Run returns at the first await, which only
        /// code 20 reaches.
        /// </summary>
        internal async void ProcessApi()
        {
            if (api == 11)
            {
                byte[] imageBytes = null;
                // nCropMethod 0 calls ResizeImage with a black color argument, and any other value
                // calls ResizeAndCropImage; both target the LCD width and height.
                if (owner.nCropMethod == 0)
                {
                    imageBytes = GarraDor.GACommonMedia.ResizeImage(owner.UsrBackPath, owner.nLCDDisplayWidth,
                        owner.nLCDDisplayHeight, false, Color.Black);
                }
                else
                {
                    imageBytes = GarraDor.GACommonMedia.ResizeAndCropImage(owner.UsrBackPath, owner.nLCDDisplayWidth,
                        owner.nLCDDisplayHeight, false, null);
                }

                // When no bytes come back, the preview is left as it was and nothing is sent.
                if (imageBytes != null)
                {
                    // Stopping and clearing the media viewer first keeps a running video from
                    // covering the new still image.
                    owner.backgroundMediaViewer.Stop();
                    owner.backgroundMediaViewer.Source = null;
                    BitmapImage bitmapImage = new BitmapImage();
                    // Because of OnLoad, the bitmap is fully decoded inside EndInit, so it no
                    // longer needs the stream once the using block disposes it.
                    using (MemoryStream memoryStream = new MemoryStream(imageBytes))
                    {
                        memoryStream.Position = 0L;
                        bitmapImage.BeginInit();
                        bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.UriSource = null;
                        bitmapImage.StreamSource = memoryStream;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();
                    }

                    owner.backgroundImage.Source = bitmapImage;
                    if (owner._messenger != null)
                    {
                        // The same resized bytes shown locally go to the device, and the returned
                        // queue serial replaces nCurrentQueueSN.
                        owner.nCurrentQueueSN = owner._messenger.SendBGDataBuf(imageBytes, false, page, 10, 0);
                    }
                }
            }

            if (api == 10)
            {
                // Code 10 finishes the same way as code 20: it re-enables the panel, sets ApiNo to
                // 30 and calls CpuId_Start.
                owner.TestStackPanel.IsEnabled = true;
                Console.WriteLine($"Img {page} {api}");
                owner.ApiNo = 30;
                owner.CpuId_Start();
            }

            if (api == 21)
            {
                // The whole file is read into memory, and nTotalSendCount becomes its size in
                // whole KiB; for example, 2,500,000 bytes gives 2441, the delay later used by code
                // 20.
                owner.Mp4Path = owner.UsrBackPath;
                using (FileStream fileStream = new FileStream(owner.UsrBackPath, FileMode.Open, FileAccess.Read))
                {
                    long length = fileStream.Length;
                    owner.nTotalSendCount = Convert.ToInt32(length / 1024);
                    byte[] videoBytes = new byte[length];
                    fileStream.Read(videoBytes, 0, videoBytes.Length);
                    if (owner._messenger != null)
                    {
                        owner.nCurrentQueueSN = owner._messenger.SendBGDataBuf(videoBytes, true, page, 20, 0);
                    }
                }
            }

            // Command 20 starts the local video preview only after waiting one millisecond per
            // KiB sent, e.g. 3072 ms for a 3 MiB file; the wait does not block its thread.
            if (api == 20)
            {
                Console.WriteLine($"api == 20 Play {owner._Style}");
                await Task.Delay(owner.nTotalSendCount);
                owner.backgroundImage.Source = null;
                owner.backgroundMediaViewer.Source = new Uri(owner.UsrBackPath);
                owner.backgroundMediaViewer.Play();
                Console.WriteLine($"Mp {page} {api} {owner.nTotalSendCount}");
                Console.WriteLine($"screenSize {owner._Style}");
                owner.TestStackPanel.IsEnabled = true;
                owner.ApiNo = 30;
                owner.CpuId_Start();
            }

            // The single & evaluates InforBool even when the list is empty; clearing InforBool
            // before SetLCD(1) makes this run once until the flag is set again.
            if (owner.InformationUi_List.Count > 0 & owner.InforBool)
            {
                owner.InforBool = false;
                owner.SetLCD(1);
            }

            if (api == 30)
            {
                // Thread.Sleep blocks the thread running this method for half a second before
                // CpuId_Start is called again.
                Thread.Sleep(500);
                owner.CpuId_Start();
            }
        }
    }

    /// <summary>
    /// Set cmdSN or item before using the matching predicate.
    /// </summary>
    private sealed class PlayCallbackFilter
    {
        public long cmdSN;

        public MyLCDPlayData item;

        internal bool MatchesCmdSN(MyLCDPlayData x)
        {
            // This matches entries whose processSN equals cmdSN.
            return x.processSN == cmdSN;
        }

        internal bool IsSentBeforeItem(MyLCDPlayData x)
        {
            // The comparison is strict, so item itself and entries with the same sendTime are not
            // matched.
            return x.sendTime < item.sendTime;
        }

        internal bool IsSentBeforeItemToRemove(MyLCDPlayData x)
        {
            // This uses the same strict earlier-than test as IsSentBeforeItem against the same
            // item.
            return x.sendTime < item.sendTime;
        }
    }
}
