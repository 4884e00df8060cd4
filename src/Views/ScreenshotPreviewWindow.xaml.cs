/*
 * Shows a single screenshot, fetched by its id, in a zoomable viewer window. When the window loads
 * it asks the API, whose response may be the image itself, JSON naming a URL, or a plain URL. If
 * that gives no image and the local-cache setting is on, it falls back to the local screenshot
 * cache. One of three panels is shown at a time: loading, error or image. Buttons, the mouse wheel
 * and the bound commands all share one zoom factor, which UpdateZoom applies to the scale
 * transform and the percentage label.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TalkExplorer.Services;

namespace TalkExplorer.Views
{
    public partial class ScreenshotPreviewWindow : Window
    {
        private readonly string _screenshotId;
        /// <summary>
        /// Current scale factor, held between MinZoom and MaxZoom by every zoom path, and set by
        /// FitToWindow whenever an image is shown.
        /// </summary>
        private double _zoomLevel = 1.0;
        private const double ZoomStep = 0.25;
        private const double MinZoom = 0.1;
        private const double MaxZoom = 5.0;

        /// <summary>
        /// One client shared by all preview windows, so requests in different windows reuse it. It
        /// follows up to five redirects and gives up on a request after 30 seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5
        }) { Timeout = TimeSpan.FromSeconds(30) };

        public ScreenshotPreviewWindow(string screenshotId, string agreementText = null)
        {
            InitializeComponent();
            NativeChrome.EnableThemedTitleBar(this);
            _screenshotId = screenshotId;

            // A blank agreement text gives the localized default title. Longer text is cut, so a
            // 75-character text becomes its first 60 characters plus "...".
            TxtTitle.Text = string.IsNullOrEmpty(agreementText)
                ? "screenshot.title".Localized()
                : (agreementText.Length > 60 ? agreementText.Substring(0, 60) + "..." : agreementText);

            // The window is its own binding source, so the XAML can reach the command properties
            // declared at the end of the class.
            DataContext = this;
            // Loading starts only once the window is on screen, so the panels exist and the viewer
            // can be measured when the image arrives.
            Loaded += async (_, _) => await LoadScreenshotAsync();
        }

        /// <summary>
        /// Shared by the Loaded handler and the Retry button. Each call resets the panels to
        /// loading and ends in either the image or the localized error message.
        /// </summary>
        private async Task LoadScreenshotAsync()
        {
            ShowLoading();

            // Try loading from API first
            BitmapImage bitmap = await LoadFromApiAsync();

            // Fallback: try local cache if API fails
            if (bitmap == null && SettingsStorage.Shared.ScreenshotLocalCache)
            {
                bitmap = LoadFromLocalCache();
            }

            if (bitmap != null)
            {
                ShowImage(bitmap);
            }
            else
            {
                ShowError("screenshot.error_load".Localized());
            }
        }

        /// <summary>
        /// Returns null, never throws, when settings or auth are missing, the body is empty, the
        /// format is not recognised, or the request fails. Null is what lets the caller move on to
        /// the cache.
        /// </summary>
        private async Task<BitmapImage> LoadFromApiAsync()
        {
            string baseUrl = SettingsStorage.Shared.ApiBaseURL;
            string token = AuthService.Shared.Token;

            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(token))
            {
                Console.WriteLine("📸 Preview: no auth");
                return null;
            }

            // Endpoint serves actual screenshot image
            string viewUrl = $"{baseUrl}/screenshots/{_screenshotId}/view";

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, viewUrl);
                request.Headers.Add("Authorization", $"Bearer {token}");
                request.Headers.Add("Origin", baseUrl);

                string cookie = AuthService.Shared.GetCookieToken();
                if (!string.IsNullOrEmpty(cookie))
                    request.Headers.Add("Cookie", cookie);

                // The body is read whatever the status code. The code shows up only in the
                // empty-response log line, so an image body is accepted based on its content
                // alone.
                var response = await _httpClient.SendAsync(request);
                byte[] data = await response.Content.ReadAsByteArrayAsync();

                if (data.Length == 0)
                {
                    Console.WriteLine($"📸 Preview: empty response from API ({(int)response.StatusCode})");
                    return null;
                }

                // Try 1: Direct image data
                BitmapImage bitmap = TryLoadBitmap(data);
                if (bitmap != null)
                {
                    Console.WriteLine($"📸 SUCCESS: direct image from API ({data.Length} bytes)");
                    return bitmap;
                }

                // Try 2: JSON response with url field
                string redirectUrl = TryExtractUrlFromJson(data);
                // The URL from the JSON is fetched by LoadFromUrlAsync without the bearer token or
                // cookie added above.
                if (redirectUrl != null)
                {
                    return await LoadFromUrlAsync(redirectUrl);
                }

                // Try 3: Plain text URL
                string text = System.Text.Encoding.UTF8.GetString(data).Trim();
                if (text.StartsWith("http"))
                {
                    return await LoadFromUrlAsync(text);
                }

                Console.WriteLine($"📸 Preview: unknown response format ({data.Length} bytes)");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("📸 Preview API error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Fetches one URL with the shared client and decodes it. Network errors and undecodable
        /// data both become null, which LoadScreenshotAsync turns into the cache fallback or the
        /// error panel.
        /// </summary>
        private async Task<BitmapImage> LoadFromUrlAsync(string url)
        {
            try
            {
                byte[] data = await _httpClient.GetByteArrayAsync(url);
                BitmapImage bitmap = TryLoadBitmap(data);

                if (bitmap != null)
                    Console.WriteLine($"📸 SUCCESS from redirect URL ({data.Length} bytes)");

                return bitmap;
            }
            catch (Exception ex)
            {
                Console.WriteLine("📸 Redirect URL error: " + ex.Message);
                return null;
            }
        }

        private BitmapImage LoadFromLocalCache()
        {
            var image = ScreenshotLocalCache.Shared.LoadImage(_screenshotId);
            if (image != null)
            {
                Console.WriteLine("📸 SUCCESS from local cache");
            }
            return image;
        }

        /// <summary>
        /// Any decoding failure, such as JSON or text bytes, is caught and returns null. That lets
        /// LoadFromApiAsync use this as its first format test.
        /// </summary>
        private static BitmapImage TryLoadBitmap(byte[] data)
        {
            try
            {
                var image = new BitmapImage();
                using var ms = new MemoryStream(data);
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the using-scoped MemoryStream
                // can be disposed when the method returns without losing the pixels.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread after the awaits
                // that lead here.
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first of url, signedUrl and location that holds a string wins. Invalid JSON, or a
        /// root that is not an object (TryGetProperty throws then), ends in the catch and returns
        /// null.
        /// </summary>
        private static string TryExtractUrlFromJson(byte[] data)
        {
            try
            {
                using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data));
                var root = doc.RootElement;

                foreach (string prop in new[] { "url", "signedUrl", "location" })
                {
                    if (root.TryGetProperty(prop, out var element) && element.ValueKind == JsonValueKind.String)
                    {
                        return element.GetString();
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private void ShowLoading()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ImageScroller.Visibility = Visibility.Collapsed;
        }

        private void ShowImage(BitmapImage image)
        {
            ImgScreenshot.Source = image;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ImageScroller.Visibility = Visibility.Visible;
            // The viewer was collapsed while loading; a layout pass gives it its size before fitting.
            UpdateLayout();
            FitToWindow();
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ImageScroller.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Casting to int truncates, so a factor of 0.475 shows as "47%".
        /// </summary>
        private void UpdateZoom()
        {
            ImageScale.ScaleX = _zoomLevel;
            ImageScale.ScaleY = _zoomLevel;
            TxtZoom.Text = $"{(int)(_zoomLevel * 100)}%";
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each click adds 0.25. From 4.9 the sum 5.15 is clamped to 5.0.
            _zoomLevel = Math.Min(_zoomLevel + ZoomStep, MaxZoom);
            UpdateZoom();
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            _zoomLevel = Math.Max(_zoomLevel - ZoomStep, MinZoom);
            UpdateZoom();
        }

        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            FitToWindow();
        }

        /// <summary>
        /// Picks the largest scale that shows the whole image, times 0.95 for a margin. For a
        /// 1000x800 viewer and a 2000x1000 image, the width ratio is 0.5 and the height ratio 0.8.
        /// The smaller, 0.5, times 0.95 gives 0.475.
        /// </summary>
        private void FitToWindow()
        {
            if (ImgScreenshot.Source is not BitmapImage image) return;

            double availableWidth = ImageScroller.ActualWidth;
            double availableHeight = ImageScroller.ActualHeight;

            // Leaves the zoom unchanged while the viewer has no size yet, for example before its
            // first layout pass.
            if (availableWidth <= 0 || availableHeight <= 0) return;

            double imageWidth = image.PixelWidth;
            double imageHeight = image.PixelHeight;

            double scaleX = availableWidth / imageWidth;
            double scaleY = availableHeight / imageHeight;
            _zoomLevel = Math.Min(scaleX, scaleY) * 0.95;

            // Very large images would otherwise fit below 0.1, and tiny ones above 5.0. Both are
            // pulled into range.
            _zoomLevel = Math.Max(MinZoom, Math.Min(_zoomLevel, MaxZoom));
            UpdateZoom();
        }

        private void ImageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl with no other modifier zooms, in steps of MinZoom (0.1) rather than
            // ZoomStep. Marking the event handled keeps the scroller from also scrolling. Without
            // Ctrl the wheel scrolls as usual.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                    _zoomLevel = Math.Min(_zoomLevel + MinZoom, MaxZoom);
                else
                    _zoomLevel = Math.Max(_zoomLevel - MinZoom, MinZoom);

                UpdateZoom();
                e.Handled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Async void is the event-handler form. LoadScreenshotAsync catches failures from both
        /// loaders itself, so the handler does not get them.
        /// </summary>
        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            await LoadScreenshotAsync();
        }

        /// <summary>
        /// Each getter returns a new RelayCommand, and the zoom commands use the same steps and
        /// bounds as the buttons. ZoomResetCommand fits the image to the window rather than
        /// returning to 100%.
        /// </summary>
        public ICommand CloseCommand => new RelayCommand(Close);
        public ICommand ZoomInCommand => new RelayCommand(() =>
        {
            _zoomLevel = Math.Min(_zoomLevel + ZoomStep, MaxZoom);
            UpdateZoom();
        });
        public ICommand ZoomOutCommand => new RelayCommand(() =>
        {
            _zoomLevel = Math.Max(_zoomLevel - ZoomStep, MinZoom);
            UpdateZoom();
        });
        public ICommand ZoomResetCommand => new RelayCommand(FitToWindow);
    }
}
