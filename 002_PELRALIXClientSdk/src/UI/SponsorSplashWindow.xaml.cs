/*
 * Shows a sponsor campaign in a window that the user cannot dismiss until a one-second countdown,
 * started from the campaign's display duration, reaches zero. The constructor picks the path. If
 * there is no active campaign, no media, or media that fails to load, it closes the window once
 * Loaded fires. Otherwise YukleMedya sets up exactly one of three hosts: the WbVideo browser, the
 * MediaVideo player or the ImgMedya image. The _canClose flag is shared by the Closing and
 * PreviewKeyDown handlers, which refuse to close and swallow Escape and Alt+F4 while it is false.
 * Failures after showing fall back to YukleFallbackGorsel, and closing stops any playing media.
 */
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Sponsor;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PELRALIX.Client.Sdk.UI
{
    public partial class SponsorSplashWindow : Window
    {
        private readonly PelralixSponsorData _sponsorData;
        private readonly string? _fallbackImagePath;
        /// <summary>
        /// Assigned on every constructor path, including the early-close ones, so
        /// MediaVideo_MediaFailed can call Stop on it without a null check.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// Seconds left; starts at GosterimSuresi, drops by one per tick and is shown in
        /// TxtKalanSaniye.
        /// </summary>
        private int _kalanSaniye;
        /// <summary>
        /// Checked by the Closing and key handlers; every path that closes a shown window sets it
        /// to true first, or the Close call would be cancelled.
        /// </summary>
        private bool _canClose = false;

        public SponsorSplashWindow(PelralixSponsorData sponsorData, string? fallbackImagePath = null)
        {
            InitializeComponent();
            _sponsorData = sponsorData ?? throw new ArgumentNullException(nameof(sponsorData));
            _fallbackImagePath = fallbackImagePath;

            // If campaign is inactive or has no media, let it close automatically!
            if (!_sponsorData.AktifKampanyaVarMi || 
                (string.IsNullOrWhiteSpace(_sponsorData.MedyaUrl) && 
                 string.IsNullOrWhiteSpace(_sponsorData.GorselBase64) && 
                 string.IsNullOrWhiteSpace(_sponsorData.YerelGorselYolu)))
            {
                _canClose = true;
                // A timer that is never started still satisfies the readonly field, which must be
                // assigned before the constructor returns.
                _countdownTimer = new DispatcherTimer();
                
                // Close immediately after constructor completes (Window cannot close before shown)
                this.Loaded += (_, _) => 
                {
                    this.Close(); // Failopen
                };
                // Returning here leaves Closing and PreviewKeyDown unsubscribed, so nothing blocks
                // this close.
                return;
            }

            // Example: a GosterimSuresi of 5 shows "5 sn" now, then 4, 3, 2 and 1 on the first
            // four ticks, and closes on the fifth tick. A value of 0 or less closes on the first
            // tick, after one second.
            _kalanSaniye = _sponsorData.GosterimSuresi;
            TxtKalanSaniye.Text = $"{_kalanSaniye} sn";

            // False only when nothing, not even the fallback image, could be shown; failures that
            // happen later arrive through DownloadFailed and MediaFailed instead.
            var success = YukleMedya(_sponsorData, _fallbackImagePath);
            if (!success)
            {
                _canClose = true;
                _countdownTimer = new DispatcherTimer();
                this.Loaded += (_, _) => 
                {
                    this.Close();
                };
                return;
            }

            // The timer and guard handlers are wired only after media has loaded, so only a window
            // that shows something is held open.
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTimer_Tick;
            _countdownTimer.Start();

            this.Closing += SponsorSplashWindow_Closing;
            this.PreviewKeyDown += SponsorSplashWindow_PreviewKeyDown;
        }

        /// <summary>
        /// Tries sources in a fixed order and returns true as soon as one host is set up. For video
        /// campaigns it tries a YouTube link, then a direct .mp4 or .webm URL, then any absolute
        /// URL in the browser. It then tries the cached local file, the Base64 image, and finally
        /// MedyaUrl as a GIF or image. No match, or any exception, ends in YukleFallbackGorsel.
        /// </summary>
        private bool YukleMedya(PelralixSponsorData data, string? fallbackImagePath)
        {
            try
            {
                var ad = data.MedyaUrl;
                
                if (data.VideoMu && !string.IsNullOrWhiteSpace(ad))
                {
                    // Captures the 11-character ID after youtu.be/, or after youtube.com/ with
                    // embed/, v/, watch?v= or a later &v= parameter; e.g. a youtu.be/abcdefghijk
                    // link yields abcdefghijk.
                    var ytMatch = Regex.Match(ad, @"(?:youtu\.be\/|youtube\.com\/(?:embed\/|v\/|watch\?v=|watch\?.+&v=))([\w-]{11})");
                    if (ytMatch.Success)
                    {
                        var videoId = ytMatch.Groups[1].Value;
                        ImgMedya.Visibility = Visibility.Collapsed;
                        MediaVideo.Visibility = Visibility.Collapsed;
                        WbVideo.Visibility = Visibility.Visible;
                        
                        // The ID is embedded in an iframe on a full-size black page; braces are
                        // doubled because this is an interpolated string, and the query asks for
                        // autoplay without controls.
                        var htmlContent = $@"<!DOCTYPE html><html><head><meta http-equiv='X-UA-Compatible' content='IE=edge'/><style>body,html{{margin:0;padding:0;overflow:hidden;background:#000;}}iframe{{border:0;width:100%;height:100%;}}</style></head><body><iframe src='https://www.youtube.com/embed/{videoId}?autoplay=1&mute=0&controls=0&rel=0&modestbranding=1' allow='autoplay; encrypted-media' allowfullscreen></iframe></body></html>";
                        WbVideo.NavigateToString(htmlContent);
                        return true;
                    }
                    
                    // The extension is checked on the whole string, so a URL with a query after
                    // .mp4 skips this branch and is opened by the browser branch below.
                    if (ad.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || ad.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Uri.TryCreate(ad, UriKind.Absolute, out var videoUri))
                        {
                            ImgMedya.Visibility = Visibility.Collapsed;
                            WbVideo.Visibility = Visibility.Collapsed;
                            MediaVideo.Visibility = Visibility.Visible;
                            MediaVideo.Source = videoUri;
                            MediaVideo.Play();
                            return true;
                        }
                    }
                    
                    // A video campaign whose URL is not absolute falls through to the image
                    // sources below.
                    if (Uri.TryCreate(ad, UriKind.Absolute, out var rawVideoUri))
                    {
                        ImgMedya.Visibility = Visibility.Collapsed;
                        MediaVideo.Visibility = Visibility.Collapsed;
                        WbVideo.Visibility = Visibility.Visible;
                        WbVideo.Navigate(rawVideoUri);
                        return true;
                    }
                }

                // Try to load from local cached file path first
                if (!string.IsNullOrWhiteSpace(data.YerelGorselYolu) && File.Exists(data.YerelGorselYolu))
                {
                    WbVideo.Visibility = Visibility.Collapsed;
                    MediaVideo.Visibility = Visibility.Collapsed;
                    ImgMedya.Visibility = Visibility.Visible;

                    // OnLoad reads the file fully during EndInit, so the file is not kept open
                    // afterwards.
                    var imgSource = new BitmapImage();
                    imgSource.BeginInit();
                    imgSource.UriSource = new Uri(data.YerelGorselYolu, UriKind.Absolute);
                    imgSource.CacheOption = BitmapCacheOption.OnLoad;
                    imgSource.EndInit();
                    ImgMedya.Source = imgSource;
                    return true;
                }

                // Fallback to Base64 encoded image data
                if (!string.IsNullOrWhiteSpace(data.GorselBase64))
                {
                    var base64 = data.GorselBase64;
                    // Strips a data URI prefix: in "data:image/png;base64,AAAA" everything up to
                    // and including the first comma is dropped, leaving "AAAA".
                    if (base64.Contains(","))
                    {
                        base64 = base64.Substring(base64.IndexOf(',') + 1);
                    }

                    // Invalid Base64 throws FormatException, which the catch below turns into the
                    // fallback image.
                    byte[] bytes = Convert.FromBase64String(base64.Trim());
                    using (var ms = new MemoryStream(bytes))
                    {
                        var imgSource = new BitmapImage();
                        imgSource.BeginInit();
                        // With OnLoad the stream is decoded during EndInit, which is why the
                        // MemoryStream can be disposed when the using block ends.
                        imgSource.CacheOption = BitmapCacheOption.OnLoad;
                        imgSource.StreamSource = ms;
                        imgSource.EndInit();
                        imgSource.Freeze(); // Optimize thread sharing and memory footprint

                        WbVideo.Visibility = Visibility.Collapsed;
                        MediaVideo.Visibility = Visibility.Collapsed;
                        ImgMedya.Visibility = Visibility.Visible;
                        ImgMedya.Source = imgSource;
                        return true;
                    }
                }

                // Fallback to direct absolute URI loading
                if (!string.IsNullOrWhiteSpace(ad) && Uri.TryCreate(ad, UriKind.Absolute, out var uri))
                {
                    // Only the URI path is tested, so a query string after .gif still counts; GIFs
                    // go to MediaVideo, and all other images go to ImgMedya.
                    if (uri.AbsolutePath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        ImgMedya.Visibility = Visibility.Collapsed;
                        WbVideo.Visibility = Visibility.Collapsed;
                        MediaVideo.Visibility = Visibility.Visible;
                        MediaVideo.Source = uri;
                        MediaVideo.Play();
                        return true;
                    }
                    else
                    {
                        WbVideo.Visibility = Visibility.Collapsed;
                        MediaVideo.Visibility = Visibility.Collapsed;
                        ImgMedya.Visibility = Visibility.Visible;

                        // A remote image downloads after this method has already returned true, so
                        // a failure can only be reported through DownloadFailed.
                        var imgSource = new BitmapImage();
                        imgSource.BeginInit();
                        imgSource.UriSource = uri;
                        imgSource.CacheOption = BitmapCacheOption.OnLoad;
                        imgSource.EndInit();

                        imgSource.DownloadFailed += (_, __) => 
                        {
                            // Marshals to the window's dispatcher; without a fallback image the
                            // flag is set and the window closes even in the middle of the
                            // countdown.
                            this.Dispatcher.Invoke(() => 
                            {
                                if (!YukleFallbackGorsel(fallbackImagePath))
                                {
                                    _canClose = true;
                                    this.Close();
                                }
                            });
                        };
                        ImgMedya.Source = imgSource;
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when no source matched or any step above threw.
            return YukleFallbackGorsel(fallbackImagePath);
        }

        /// <summary>
        /// Shows the caller's local image in ImgMedya. It returns false without throwing when the
        /// path is blank, missing or unreadable, and callers then close the window.
        /// </summary>
        private bool YukleFallbackGorsel(string? fallbackImagePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(fallbackImagePath) && File.Exists(fallbackImagePath))
                {
                    WbVideo.Visibility = Visibility.Collapsed;
                    MediaVideo.Visibility = Visibility.Collapsed;
                    ImgMedya.Visibility = Visibility.Visible;
                    
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(fallbackImagePath, UriKind.Absolute);
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    ImgMedya.Source = bitmapImage;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private void MediaVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rewinding to zero and playing again makes the video or GIF loop until the
                // countdown closes the window.
                MediaVideo.Position = TimeSpan.Zero;
                MediaVideo.Play();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A playback error after loading swaps in the fallback image; without one, the timer is
        /// stopped and the window closes early.
        /// </summary>
        private void MediaVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (!YukleFallbackGorsel(_fallbackImagePath))
            {
                _canClose = true;
                _countdownTimer.Stop();
                this.Close();
            }
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            _kalanSaniye--;
            if (_kalanSaniye > 0)
            {
                TxtKalanSaniye.Text = $"{_kalanSaniye} sn";
            }
            else
            {
                _countdownTimer.Stop();
                _canClose = true;
                // The text is set just before Close; the window closes right after.
                TxtKalanSaniye.Text = "Tamamlandı";
                this.Close();
            }
        }

        private void OnMedyaClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var hedefAdresi = _sponsorData.HedefBaglanti;
            // Only web addresses are opened; the shell would run a file or program link as well.
            if (!string.IsNullOrWhiteSpace(hedefAdresi) && Uri.TryCreate(hedefAdresi, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // The click counter is reported without waiting; failures are swallowed there.
                _ = new PelralixSponsorClient().BildirTiklamaAsync(_sponsorData.KampanyaId);
                try
                {
                    // UseShellExecute hands the http or https address to the system's default
                    // handler; start failures are ignored and the window stays open.
                    var psi = new ProcessStartInfo
                    {
                        FileName = uri.ToString(),
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Stops only the host that is visible; the browser is sent an empty page so the embedded
        /// video stops along with the window.
        /// </summary>
        private void DurdurMedyaOynatma()
        {
            try
            {
                if (MediaVideo.Visibility == Visibility.Visible)
                {
                    MediaVideo.Stop();
                    MediaVideo.Close();
                }
                if (WbVideo.Visibility == Visibility.Visible)
                {
                    WbVideo.NavigateToString("<!DOCTYPE html><html><body></body></html>");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels every close attempt, whether from the title bar or a Close call, while _canClose
        /// is false; once closing is allowed, media is stopped first.
        /// </summary>
        private void SponsorSplashWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_canClose)
            {
                e.Cancel = true;
                return;
            }
            DurdurMedyaOynatma();
        }

        private void SponsorSplashWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!_canClose)
            {
                // Alt+F4 arrives as Key.System with F4 in SystemKey, so both properties are
                // tested; other keys pass through untouched.
                if (e.Key == Key.Escape || (e.Key == Key.System && e.SystemKey == Key.F4))
                {
                    e.Handled = true;
                }
            }
        }
    }
}
