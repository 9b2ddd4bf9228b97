/*
 * Modal dialog that shows a QR code fetched from the server and polls the follow status every 2
 * seconds. It closes with DialogResult true once the status or the QR response reports subscribed,
 * or when the QR endpoint answers 404 or 503; Cancel closes it with false. The _closing flag makes
 * pending loads and timer ticks do nothing once a close has begun, and _loading stops QR loads
 * from overlapping. The window owns its HttpClient and disposes it, with the timer stopped, on
 * Closed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolraFen
{
    /// <summary>
    /// 关注服务号：显示服务端下发的二维码，并轮询关注状态，关注后自动关闭（DialogResult = true）。
    /// </summary>
    public partial class FollowServiceAccountWindow : Window
    {
        private readonly string _server;
        private readonly string _token;
        /// <summary>
        /// Started only after a successful QR response, and stopped when the window closes.
        /// </summary>
        private readonly DispatcherTimer _poll;
        private bool _closing;
        private bool _loading;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public FollowServiceAccountWindow(string server, string token)
        {
            InitializeComponent();
            // The trailing slash is trimmed so the appended "/api/..." paths have exactly one
            // slash.
            _server = (server ?? "").TrimEnd('/');
            _token = token ?? "";
            Loaded += async (s, e) => await LoadQrAsync();
            Closed += (s, e) =>
            {
                try { _poll?.Stop(); } catch { }
                _http.Dispose();
            };
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _poll.Tick += async (s, e) => await CheckAsync();
        }

        private async Task LoadQrAsync()
        {
            // A Refresh click while a load is in progress, or after closing has begun, is ignored.
            if (_loading || _closing)
                return;
            _loading = true;
            try
            {
                txtStatus.Text = "二维码加载中…";
                string url = _server + "/api/v1/mp/qrcode?token=" + Uri.EscapeDataString(_token);
                using var resp = await _http.GetAsync(url);
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    // 服务端未启用关注功能：直接放行
                    if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        _closing = true;
                        DialogResult = true;
                        Close();
                        return;
                    }
                    // Other failures show the response body and leave polling stopped, so only
                    // Refresh retries.
                    txtStatus.Text = "二维码加载失败：" + body;
                    return;
                }

                using var doc = JsonDocument.Parse(body);
                // A non-boolean "subscribed" makes GetBoolean throw, which ends in the catch as a
                // load failure.
                if (doc.RootElement.TryGetProperty("subscribed", out var sub) && sub.GetBoolean())
                {
                    _closing = true;
                    DialogResult = true;
                    Close();
                    return;
                }

                if (doc.RootElement.TryGetProperty("qr_url", out var qr) && qr.ValueKind == JsonValueKind.String)
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    // A malformed or relative qr_url throws here and is reported through the
                    // catch. OnLoad makes the image load fully when EndInit runs.
                    img.UriSource = new Uri(qr.GetString()!, UriKind.Absolute);
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                    imgQr.Source = img;
                    txtStatus.Text = "请用微信扫码关注，关注后自动完成登录";
                }
                else
                {
                    txtStatus.Text = "服务端未返回二维码";
                }
                // Polling starts even when no QR URL came back, so a follow made some other way is
                // still detected.
                _poll.Start();
            }
            catch (Exception ex)
            {
                txtStatus.Text = "加载失败：" + ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        private async Task CheckAsync()
        {
            // Once closing has begun, ticks still queued do nothing.
            if (_closing)
                return;
            try
            {
                string url = _server + "/api/v1/mp/status?token=" + Uri.EscapeDataString(_token);
                using var resp = await _http.GetAsync(url);
                // Error statuses and exceptions are ignored; the next tick tries again.
                if (!resp.IsSuccessStatusCode)
                    return;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("subscribed", out var sub) && sub.GetBoolean())
                {
                    _closing = true;
                    DialogResult = true;
                    Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// LoadQrAsync catches its own exceptions, so this async void handler does not rethrow.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadQrAsync();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _closing = true;
            // This makes ShowDialog return false, which EnsureMpFollowedForToken treats as a
            // refusal.
            DialogResult = false;
            Close();
        }
    }
}
