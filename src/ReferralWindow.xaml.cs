/*
 * Shows the signed-in user's referral code, QR image, stats and share text fetched from the
 * server, and lets the user redeem someone else's code. The constructor normalizes its arguments
 * and schedules LoadAsync for when the window has loaded. LoadAsync fills the fields that the copy
 * buttons and share text read later, then calls LoadQrAsync. Redeeming posts the entered code, and
 * on success sets Applied and calls LoadAsync again to refresh the stats. Status messages all go
 * through SetHint, and missing or mistyped JSON fields fall back to defaults through the Get
 * helpers.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolraFen
{
    // 「分享得免费天数」窗口（星火计划）：展示永久邀请码 / 二维码 / 分享文案，并可在底部卡片
    // 填写「别人的邀请码」立即领取双方各 N 天
    public partial class ReferralWindow : Window
    {
        // 复用同一个 HttpClient
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // 使用方登录成功后传入；服务器地址或令牌为空都进入「未登录」占位态
        private readonly string _server;
        /// <summary>
        /// Sent in the redeem request body; LoadAsync does not check it.
        /// </summary>
        private readonly string _machine;
        private readonly string _token;

        // 本次会话只有一个邀请码，载入后缓存；分享文案/二维码都用它
        private string _code = "";
        /// <summary>
        /// Empty until the server returns share_url; the share text then links to the server
        /// address instead.
        /// </summary>
        private string _shareUrl = "";
        /// <summary>
        /// Both reward values start at 5 and keep that value unless the server returns a number.
        /// </summary>
        private int _inviterDays = 5;   // 面向邀请人：每成功一个邀请奖励的天数
        private int _inviteeDays = 5;   // 面向受邀人：应用码得到的天数

        // 提交中标记，防止连点重复提交
        private bool _busy;

        // 领取成功后为 true，调用方据此刷新剩余天数
        public bool Applied { get; private set; }

        /// <summary>
        /// Null arguments become empty strings, so later checks only need IsNullOrEmpty.
        /// </summary>
        public ReferralWindow(string server, string machineCode, string sessionToken)
        {
            InitializeComponent();
            // Trailing slashes are removed so the fixed "/api/v1/..." paths can be appended
            // directly, for example "x/" becomes "x".
            _server = (server ?? "").TrimEnd('/');
            _machine = machineCode ?? "";
            _token = sessionToken ?? "";
            // The load runs after the window is shown, when the named controls exist. LoadAsync
            // reports its own failures, which matters because this handler is async void.
            Loaded += async (s, e) => await LoadAsync();
        }

        // 拉本人邀请码与统计 + 二维码
        private async System.Threading.Tasks.Task LoadAsync()
        {
            // An empty server or token alone is enough for the signed-out state.
            if (string.IsNullOrEmpty(_server) || string.IsNullOrEmpty(_token))
            {
                // 未登录：只显示占位 + 引导，所有复制按钮/邀请码输入禁用
                SetHint("请先点击「微信登录」，登录后即可参与星火计划并获得天数奖励。", isError: true);
                btnCopyCode.IsEnabled = btnCopyText.IsEnabled = btnCopyLink.IsEnabled = false;
                btnApply.IsEnabled = false;
                cardApply.IsEnabled = false;
                txtCode.Text = "------";
                return;
            }

            try
            {
                // The token travels in the query string, so it is escaped to keep characters such
                // as & or + from breaking the URL.
                string url = _server + "/api/v1/referral/me?token=" + Uri.EscapeDataString(_token);
                using var resp = await Http.GetAsync(url);
                string body = await resp.Content.ReadAsStringAsync();
                // On a failed status the earlier field values stay, so with _code still empty the
                // copy buttons do nothing.
                if (!resp.IsSuccessStatusCode)
                {
                    SetHint($"暂时无法读取邀请信息（{(int)resp.StatusCode}），请稍后重试。", isError: true);
                    return;
                }

                // A body that is not valid JSON throws here and ends in the network-error hint
                // below.
                using var doc = JsonDocument.Parse(body);
                var d = doc.RootElement;
                _code = GetStr(d, "code");
                _shareUrl = GetStr(d, "share_url");
                _inviterDays = GetInt(d, "inviter_days", 5);
                _inviteeDays = GetInt(d, "invitee_days", 5);
                int invited = GetInt(d, "invited", 0);
                int daysEarned = GetInt(d, "days_earned", 0);
                int maxDays = GetInt(d, "max_days", 365);
                bool usedCode = GetBool(d, "used_code");

                txtCode.Text = string.IsNullOrEmpty(_code) ? "------" : _code;
                txtHeadline.Text = $"星火计划 · 邀请好友，双方各得 {_inviteeDays} 天";
                txtApplySub.Text = $"填好后你和好友各得 {_inviteeDays} 天免费使用（每人限一次）";
                // A max_days of zero or less drops the cap suffix. For example, invited 3,
                // days_earned 15 and max_days 365 gives "已邀请 3 人 · 累计获得 15 天（上限 365 天）".
                txtStats.Text = $"已邀请 {invited} 人 · 累计获得 {daysEarned} 天" + (maxDays > 0 ? $"（上限 {maxDays} 天）" : "");

                // 已绑定过上级码就不再提示填写；只显示已申请提示
                cardApply.Visibility = usedCode ? Visibility.Collapsed : Visibility.Visible;
                cardUsed.Visibility = usedCode ? Visibility.Visible : Visibility.Collapsed;

                txtFootHint.Text = "邀请码长期不变，可反复分享给不同同事。";

                // The QR request only runs after the referral data loaded, because it needs _code.
                await LoadQrAsync();
            }
            catch (Exception ex)
            {
                SetHint("网络异常：" + ex.Message, isError: true);
            }
        }

        private async System.Threading.Tasks.Task LoadQrAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_code)) return;
                string url = _server + "/api/v1/referral/qr.png?code=" + Uri.EscapeDataString(_code);
                var bytes = await Http.GetByteArrayAsync(url);
                if (bytes == null || bytes.Length < 100) return; // 非 PNG，跳过
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not read
                // again later.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new System.IO.MemoryStream(bytes);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bmp.Freeze();
                imgQr.Source = bmp;
            }
            catch
            {
                // 二维码失败属于外观问题，不影响其余功能（复制邀请码仍可用）
            }
        }

        // ---------- 复制类操作 ----------
        private void btnCopyCode_Click(object sender, RoutedEventArgs e)
        {
            // If no code was loaded, nothing happens, because CopyToClipboard ignores empty text.
            CopyToClipboard(_code, "邀请码已复制，发给同事即可");
        }

        private void btnCopyText_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_code)) return;
            string text = "【SolraFen】PDPS 插件部署工具，我一直在用，挺省事。\r\n" +
                          "下载安装后用微信登录，填我的邀请码 " + _code + "，星火计划你我各得 " + _inviteeDays + " 天免费。\r\n" +
                          "下载：" + (_shareUrl.Length > 0 ? _shareUrl : _server);
            CopyToClipboard(text, "邀请文案已复制，直接粘贴到微信发给同事");
        }

        private void btnCopyLink_Click(object sender, RoutedEventArgs e)
        {
            // An empty share link is ignored silently by CopyToClipboard.
            CopyToClipboard(_shareUrl, "邀请链接已复制");
        }

        private void CopyToClipboard(string? text, string okTip)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Clipboard.SetText throws when another process holds the clipboard. The copy is tried
            // up to three times, 60 ms apart, on the UI thread, and the first success shows the OK
            // hint and returns.
            for (int i = 0; i < 3; i++)
            {
                try { System.Windows.Clipboard.SetText(text); SetHint("✅ " + okTip, isError: false); return; }
                catch { System.Threading.Thread.Sleep(60); }
            }
            SetHint("复制失败：剪贴板被其他程序占用，请手动选中复制", isError: true);
        }

        /// <summary>
        /// Calls the apply handler directly, so Enter goes through the same busy guard and
        /// validation as the button.
        /// </summary>
        private void txtCodeInput_KeyDown(object sender, KeyEventArgs e)
        {
            // 回车提交，省去鼠标
            if (e.Key == Key.Enter) btnApply_Click(sender, e);
        }

        // ---------- 提交领取 ----------
        private async void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // The awaits below hand control back to the UI, so without this flag a second click or
            // Enter could send a duplicate request.
            if (_busy) return;
            // Input is trimmed and upper-cased, so " ab12 " becomes "AB12". Only the minimum
            // length is checked here.
            string code = (txtCodeInput.Text ?? "").Trim().ToUpperInvariant();
            if (code.Length < 4)
            {
                SetHint("请输入好友的邀请码（4~12 位字母或数字）", isError: true);
                txtCodeInput.Focus();
                return;
            }

            _busy = true;
            btnApply.IsEnabled = false;
            btnApply.Content = "提交中…";
            try
            {
                // The anonymous object's property names become the JSON keys token, code and
                // machine_code.
                string json = JsonSerializer.Serialize(new { token = _token, code, machine_code = _machine });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(_server + "/api/v1/referral/apply", content);
                string body = await resp.Content.ReadAsStringAsync();
                // The body is parsed whatever the HTTP status; the server's ok flag decides the
                // outcome, and a non-JSON body throws into the catch.
                using var doc = JsonDocument.Parse(body);
                var d = doc.RootElement;

                bool ok = GetBool(d, "ok");
                if (ok)
                {
                    // If the response omits the day counts, the values from the last LoadAsync are
                    // used.
                    int yourDays = GetInt(d, "days_invitee", _inviteeDays);
                    int friendDays = GetInt(d, "days_inviter", _inviterDays);
                    bool capped = GetBool(d, "capped");
                    // Set before the refresh, so the caller still sees the success if the refresh
                    // fails.
                    Applied = true;
                    SetHint($"🎉 领取成功！你获得 {yourDays} 天免费使用"
                        + (friendDays > 0 ? $"，好友也获得 {friendDays} 天" : "")
                        + (capped ? "（好友的累计奖励已达上限）" : "")
                        + "。关闭本窗口后剩余天数会自动刷新。",
                        isError: false);
                    txtCodeInput.Text = "";
                    // The cards switch at once; LoadAsync then sets them again from used_code.
                    cardApply.Visibility = Visibility.Collapsed;
                    cardUsed.Visibility = Visibility.Visible;
                    // On success LoadAsync does not call SetHint, so the success message stays
                    // visible.
                    await LoadAsync(); // 刷新统计
                }
                else
                {
                    // 服务端 message 是中文业务原话（已绑码/码无效/时间未到等），直接回显
                    string message = GetStr(d, "message");
                    // With no message but error "x", the hint reads "领取失败（x）".
                    if (string.IsNullOrEmpty(message)) message = "领取失败（" + GetStr(d, "error") + "）";
                    SetHint("⛔ " + message, isError: true);
                }
            }
            catch (Exception ex)
            {
                SetHint("网络异常：" + ex.Message, isError: true);
            }
            finally
            {
                // Runs for every outcome, so the button is always usable again after a request.
                _busy = false;
                btnApply.IsEnabled = true;
                btnApply.Content = "立即领取";
            }
        }

        private void SetHint(string text, bool isError)
        {
            txtApplyHint.Text = text;
            txtApplyHint.Foreground = isError
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 72, 77))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(47, 158, 68));
            // An empty text hides the hint line completely.
            txtApplyHint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left mouse button is not pressed, for example on a right
            // click; that is ignored here.
            try { DragMove(); } catch { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ---------- JSON 安全读取（缺字段均不抛异常）----------
        private static string GetStr(JsonElement o, string name)
        {
            // TryGetProperty throws if the element is not a JSON object; the catch turns that into
            // "".
            try { if (o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? ""; } catch { }
            return "";
        }
        private static int GetInt(JsonElement o, string name, int def)
        {
            // GetInt32 throws for fractions or values outside the int range, such as 3.5 or 1e12,
            // and the default is returned instead.
            try { if (o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number) return v.GetInt32(); } catch { }
            return def;
        }
        private static bool GetBool(JsonElement o, string name)
        {
            try
            {
                if (o.TryGetProperty(name, out var v))
                {
                    // Only JSON true and false count; a string "true" or the number 1 yields
                    // false.
                    if (v.ValueKind == JsonValueKind.True) return true;
                    if (v.ValueKind == JsonValueKind.False) return false;
                }
            }
            catch { }
            return false;
        }
    }
}
