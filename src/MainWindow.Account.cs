/*
 * Keeps the window's account panel in step with a local session file and a subscription server,
 * and also runs a few decorative and installer-button handlers. RefreshAccountStateAsync first
 * asks for account status with the session token and falls back to a device lookup by machine
 * code. Both paths write the shared fields (_sessionToken, _boundNickname, _avatarUrl,
 * _accountSubText, _payExpiryText, _mpSubscribed) and end in ApplyBoundState, which redraws the
 * panel. DescribeAccountSub has to run before ApplyBoundState, because it sets _payExpiryText,
 * which BuildSubLine reads. SaveWxSession persists the fields after each server sync, and it
 * deletes the file once the token is gone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolraFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Needs both the server and the machine code. A failed device lookup shows the service as
        /// unavailable and registers a retry.
        /// </summary>
        private async Task RefreshAccountStateAsync()
        {
            // Without a server or machine code nothing is requested and the panel is left exactly
            // as it is.
            if (string.IsNullOrEmpty(_subServer) || string.IsNullOrEmpty(_machineCode)) return;

            if (!string.IsNullOrEmpty(_sessionToken))
            {
                // The account call updates the fields and the panel itself. If it leaves a
                // nickname, the device lookup is skipped. If the call cleared the token
                // (BAD_TOKEN) or failed, control falls through to the device lookup.
                await SyncAccountStatusAsync();
                if (!string.IsNullOrEmpty(_boundNickname)) return;
            }

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var url = _subServer + "/api/v1/device/status?machine_code=" + Uri.EscapeDataString(_machineCode);
                var json = await http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(json);
                // A response without "payload" returns without touching the panel.
                if (!doc.RootElement.TryGetProperty("payload", out var pl)) return;

                // GetString returns null for a JSON null. ApplyBoundState ignores a null or blank
                // nickname and keeps the previous one.
                var bound = pl.TryGetProperty("bound_nickname", out var b) ? b.GetString() : "";
                // Must come before ApplyBoundState: it also sets _payExpiryText, which
                // BuildSubLine shows as the sub line.
                _accountSubText = DescribeAccountSub(pl);
                ApplyBoundState(bound);
            }
            catch (Exception ex) { ShowLoginUnavailable(ex.Message); }
        }

        /// <summary>
        /// Whether the user counts as logged in depends only on a non-empty session token, not on
        /// the nickname. A nickname from the device lookup is therefore stored but still shows the
        /// logged-out panel while no token exists.
        /// </summary>
        private void ApplyBoundState(string nickname)
        {
            if (!string.IsNullOrWhiteSpace(nickname)) _boundNickname = nickname;
            _isBound = !string.IsNullOrEmpty(_sessionToken);

            // A token without any nickname still gets a fixed generic display name.
            var name = !string.IsNullOrWhiteSpace(_boundNickname) ? _boundNickname : "微信用户";
            var subColor = new SolidColorBrush(Color.FromRgb(90, 107, 124));

            btnSwitchAccount.Content = _isBound ? "退出登录" : "微信登录";
            txtAccountName.Text = _isBound ? name : "未登录";
            if (_isBound)
            {
                txtAccountSub.Text = BuildSubLine();
                txtAccountSub.Foreground = subColor;
            }
            else
            {
                txtAccountSub.Text = "登录后订阅跟随账号";
                txtAccountSub.Foreground = subColor;
            }

            // The tooltip shows the full, possibly multi-line, account description, while the sub
            // line shows only one line.
            grdQrArea.ToolTip = _isBound
                ? "已登录：" + name + "\n" + (_accountSubText ?? "订阅跟随账号")
                : "未登录微信账号";

            brdLoginOk.Visibility = _isBound ? Visibility.Visible : Visibility.Collapsed;
            brdAccEmpty.Visibility = _isBound ? Visibility.Collapsed : Visibility.Visible;

            // Runs after the badge visibilities are set, so a loaded avatar can hide the logged-in
            // badge and the empty placeholder that were just shown.
            ApplyAccountAvatar();
            txtQrPlaceholder.Visibility = Visibility.Collapsed;

            // In paid-subscription mode the button stays enabled even when logged out, and only
            // the tooltip changes. Otherwise a logged-out user gets a disabled button dimmed to
            // 0.55 opacity.
            if (_paidSubscriptionUi)
            {
                btnSubscribe.Visibility = Visibility.Visible;
                btnSubscribe.IsEnabled = true;
                btnSubscribe.Opacity = 1.0;
                btnSubscribe.ToolTip = _isBound ? "选择套餐并微信扫码付款" : "请先点击上方「微信登录」，登录后即可订阅";
            }
            else
            {
                btnSubscribe.IsEnabled = _isBound;
                btnSubscribe.Opacity = _isBound ? 1.0 : 0.55;
                btnSubscribe.ToolTip = _isBound ? "选择套餐并微信扫码付款" : "请先点击上方「微信登录」，登录后即可订阅";
            }

            // Once logged in, the login polling timer is no longer needed.
            if (_isBound) StopLoginTimer();
        }

        /// <summary>
        /// Shows the avatar image in place of the logged-in badge when one loads. Any failure falls
        /// back to the badge for a logged-in user.
        /// </summary>
        private void ApplyAccountAvatar()
        {
            try
            {
                // Clearing _avatarShownUrl here makes the next login download the image again,
                // even if the URL is unchanged.
                if (!_isBound || string.IsNullOrWhiteSpace(_avatarUrl))
                {
                    brdAvatar.Visibility = Visibility.Collapsed;
                    imgAccountAvatar.Source = null;
                    _avatarShownUrl = null;
                    return;
                }

                // The same URL is already on screen, so the download is skipped and only the badge
                // is kept hidden.
                if (string.Equals(_avatarShownUrl, _avatarUrl, StringComparison.Ordinal)
                    && brdAvatar.Visibility == Visibility.Visible)
                {
                    brdLoginOk.Visibility = Visibility.Collapsed;
                    return;
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // A relative or malformed URL throws here, and the catch below falls back to the
                // badge.
                bmp.UriSource = new Uri(_avatarUrl, UriKind.Absolute);
                // OnLoad reads the whole image up front, and DecodePixelWidth 128 limits the
                // decoded size in memory.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 128;
                bmp.EndInit();
                // Records which URL is now shown, so a later call with the same URL takes the
                // early return above.
                EventHandler onDownloaded = (s, e) =>
                {
                    if (!string.Equals(_avatarShownUrl, _avatarUrl, StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(_avatarUrl))
                        _avatarShownUrl = _avatarUrl;
                    imgAccountAvatar.Source = bmp;
                    brdAvatar.Visibility = Visibility.Visible;
                    brdLoginOk.Visibility = Visibility.Collapsed;
                    brdAccEmpty.Visibility = Visibility.Collapsed;
                };
                bmp.DownloadCompleted += onDownloaded;
                // A failed download clears the image. Only a logged-in user gets the badge back;
                // logged out, the empty placeholder is left as it was.
                bmp.DownloadFailed += (s, e) =>
                {
                    brdAvatar.Visibility = Visibility.Collapsed;
                    imgAccountAvatar.Source = null;
                    if (_isBound)
                    {
                        brdLoginOk.Visibility = Visibility.Visible;
                        brdAccEmpty.Visibility = Visibility.Collapsed;
                    }
                };
                imgAccountAvatar.Source = bmp;
                // An image already in the cache is loaded by EndInit and raises no download event.
                if (!bmp.IsDownloading) onDownloaded(bmp, EventArgs.Empty);
            }
            catch
            {
                // Setup errors such as a bad URI end up here with the same fallback as a failed
                // download.
                brdAvatar.Visibility = Visibility.Collapsed;
                if (_isBound)
                {
                    brdLoginOk.Visibility = Visibility.Visible;
                    brdAccEmpty.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The panel clip and the activation hooks are attached once, guarded by _blobClipHooked.
        /// Deactivating the window pauses the timer. Activating it restarts the timer only if one
        /// was created before, so a disabled animation stays off.
        /// </summary>
        private void StartBlobAnimation()
        {
            try
            {
                if (!_blobClipHooked)
                {
                    _blobClipHooked = true;
                    loginPanel.SizeChanged += (s, e) => ApplyLoginPanelClip();
                    ApplyLoginPanelClip();
                    this.Deactivated += (s, e) => StopBlobTimer();
                    this.Activated += (s, e) => { if (_blobTimer != null) StartBlobTimer(); };
                }

                try
                {
                    // Setting this environment variable to "1" returns before any timer exists.
                    // The hooks above are still installed, but Activated never starts anything.
                    if (Environment.GetEnvironmentVariable("SOLRAFEN_NO_BLOB") == "1") return;
                }
                catch { }
                // A timer that already exists is left alone here, whether it is running or paused.
                // Only the Activated hook resumes a paused one.
                if (_blobTimer != null) return;
                StartBlobTimer();
            }
            catch { /* 动画失败不影响登录区域 */ }
        }

        /// <summary>
        /// The timer is created lazily and _blobStart is set only then. A restart after a pause
        /// keeps the old start time, so the motion follows wall-clock time instead of resuming
        /// where it stopped.
        /// </summary>
        private void StartBlobTimer()
        {
            if (_blobTimer == null)
            {
                _blobStart = DateTime.UtcNow;
                // Render priority at 200 ms gives about five position updates per second.
                _blobTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(200)
                };
                _blobTimer.Tick += (_, __) => TickBlobAnimation();
            }
            _blobTimer.Start();
        }

        private void StopBlobTimer()
        {
            try { _blobTimer?.Stop(); } catch { }
        }

        /// <summary>
        /// Moves both blobs around the edge of a unit square, one lap per BlobPeriodSeconds.
        /// Example: at u = 1.5, x = 1 and y = 0.5, so the orange blob sits at (118, 15) and the
        /// blue one at (-110, 14).
        /// </summary>
        private void TickBlobAnimation()
        {
            try
            {
                const double Amp = 30;
                // The modulo wraps elapsed time into one period, so u always lies in [0, 4): one
                // quarter of the lap for each side.
                double t = (DateTime.UtcNow - _blobStart).TotalSeconds % BlobPeriodSeconds;
                double u = t / BlobPeriodSeconds * 4;
                double x, y;
                if (u < 1) { x = u; y = 0; }
                else if (u < 2) { x = 1; y = u - 1; }
                else if (u < 3) { x = 3 - u; y = 1; }
                else { x = 0; y = 4 - u; }
                blobOrangeTt.X = x * 118;
                blobOrangeTt.Y = y * Amp;
                // The blue blob mirrors the orange one horizontally and uses slightly smaller
                // distances.
                blobBlueTt.X = -x * 110;
                blobBlueTt.Y = y * 28;
            }
            catch { }
        }

        /// <summary>
        /// Before layout the size is zero and no clip is built. The SizeChanged hook rebuilds the
        /// clip with the real size later.
        /// </summary>
        private void ApplyLoginPanelClip()
        {
            try
            {
                double w = loginPanel.ActualWidth;
                double h = loginPanel.ActualHeight;
                if (w <= 0 || h <= 0) return;
                const double r = 10;
                // Rounds only the left corners with radius 10. The right edge stays square.
                loginPanel.Clip = BuildRoundedRect(w, h, r, 0, 0, r);
            }
            catch { }
        }

        /// <summary>
        /// Traces the outline clockwise, starting just right of the top-left corner. Each corner
        /// arc is drawn only when its radius is positive; a zero radius lets the two straight edges
        /// meet at the corner. The figure is filled and closed.
        /// </summary>
        private static Geometry BuildRoundedRect(double w, double h, double tl, double tr, double br, double bl)
        {
            var sg = new StreamGeometry();
            using (var ctx = sg.Open())
            {
                ctx.BeginFigure(new Point(tl, 0), true, true);
                ctx.LineTo(new Point(w - tr, 0), true, false);
                if (tr > 0)
                    ctx.ArcTo(new Point(w, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(w, h - br), true, false);
                if (br > 0)
                    ctx.ArcTo(new Point(w - br, h), new Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(bl, h), true, false);
                if (bl > 0)
                    ctx.ArcTo(new Point(0, h - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
                // The last line ends where the top-left arc begins. When tl is 0 it ends back at
                // the start point.
                ctx.LineTo(new Point(0, tl), true, false);
                if (tl > 0)
                    ctx.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
            }
            // Freezing makes the geometry immutable, which it must be before it serves as a clip
            // that is never edited again.
            sg.Freeze();
            return sg;
        }

        /// <summary>
        /// Picks the text for the sub line in this order: the expiry text, then the first line of
        /// the account description, then a fixed "logged in" text. Example: a description "A\r\nB"
        /// gives "A".
        /// </summary>
        private string BuildSubLine()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_payExpiryText))
                    return _payExpiryText;
                if (!string.IsNullOrWhiteSpace(_accountSubText))
                {
                    // Removing the carriage returns first makes Windows line endings split the
                    // same way as plain "\n".
                    var line = _accountSubText.Replace("\r", "").Split('\n')[0].Trim();
                    if (line.Length > 0) return line;
                }
            }
            catch { }
            return "已登录";
        }

        /// <summary>
        /// Each key is read only if present, so missing keys leave the in-memory values untouched.
        /// Avatar is taken only as a string and mp_subscribed only as a boolean.
        /// </summary>
        private void LoadWxSession()
        {
            try
            {
                if (!File.Exists(WxSessionPath)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(WxSessionPath));
                if (doc.RootElement.TryGetProperty("session_token", out var tk))
                    _sessionToken = tk.GetString();
                if (doc.RootElement.TryGetProperty("nickname", out var nn))
                    _boundNickname = nn.GetString();
                if (doc.RootElement.TryGetProperty("avatar", out var av) && av.ValueKind == JsonValueKind.String)
                    _avatarUrl = av.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("mp_subscribed", out var ms))
                {
                    if (ms.ValueKind == JsonValueKind.True || ms.ValueKind == JsonValueKind.False)
                        _mpSubscribed = ms.GetBoolean();
                }
            }
            catch { }
        }

        /// <summary>
        /// Also serves as the way logout is persisted: with no token the file is deleted instead of
        /// written.
        /// </summary>
        private void SaveWxSession()
        {
            try
            {
                var dir = Path.GetDirectoryName(WxSessionPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (string.IsNullOrEmpty(_sessionToken))
                {
                    if (File.Exists(WxSessionPath)) File.Delete(WxSessionPath);
                    return;
                }
                var avatar = _avatarUrl ?? "";
                // If the current avatar is blank, the one already on disk is kept and copied back
                // into memory. A sync whose response has no avatar therefore doesn't erase it.
                if (string.IsNullOrWhiteSpace(avatar) && File.Exists(WxSessionPath))
                {
                    try
                    {
                        using var old = JsonDocument.Parse(File.ReadAllText(WxSessionPath));
                        if (old.RootElement.TryGetProperty("avatar", out var av0) && av0.ValueKind == JsonValueKind.String)
                        {
                            avatar = av0.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(avatar)) _avatarUrl = avatar;
                        }
                    }
                    catch { }
                }
                // The property names become the JSON keys that LoadWxSession reads. machine_code
                // and saved_at are written but not read back there.
                var obj = new
                {
                    session_token = _sessionToken,
                    nickname = _boundNickname ?? "",
                    avatar = avatar,
                    machine_code = _machineCode ?? "",
                    mp_subscribed = _mpSubscribed,
                    saved_at = DateTime.UtcNow.ToString("o"),
                };
                File.WriteAllText(WxSessionPath, JsonSerializer.Serialize(obj));
            }
            catch { }
        }

        /// <summary>删除本地登录会话文件（内存中的会话字段由调用方清空）。</summary>
        private static void ClearWxSession()
        {
            try { if (File.Exists(WxSessionPath)) File.Delete(WxSessionPath); }
            catch { }
        }

        /// <summary>
        /// Needs both a token and a server. All errors, including a non-boolean "ok", are swallowed
        /// and leave the state unchanged.
        /// </summary>
        private async Task SyncAccountStatusAsync()
        {
            if (string.IsNullOrEmpty(_sessionToken) || string.IsNullOrEmpty(_subServer)) return;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                var url = _subServer + "/api/v1/account/status?token=" + Uri.EscapeDataString(_sessionToken);
                var json = await http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(json);
                // A missing or false "ok" is treated as an error. Only BAD_TOKEN clears the
                // session; any other error returns with the fields as they were.
                if (!doc.RootElement.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
                {
                    var err = doc.RootElement.TryGetProperty("error", out var eEl) ? eEl.GetString() : "";
                    if (err == "BAD_TOKEN")
                    {
                        _sessionToken = null; _boundNickname = null;
                        // With a null token this deletes the session file; the panel then shows
                        // the logged-out state.
                        SaveWxSession();
                        ApplyBoundState(null);
                    }
                    return;
                }

                // Nickname order: a non-empty server nickname first. Failing that, and only if
                // none is known yet, a generic label plus the last six characters of the openid,
                // or the whole openid if it is shorter.
                if (doc.RootElement.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object)
                {
                    if (u.TryGetProperty("nickname", out var nn))
                    {
                        var n = nn.GetString();
                        if (!string.IsNullOrEmpty(n)) _boundNickname = n;
                    }
                    if (string.IsNullOrEmpty(_boundNickname) && u.TryGetProperty("openid", out var oidEl))
                    {
                        var oid = oidEl.GetString();
                        if (!string.IsNullOrEmpty(oid))
                            _boundNickname = "微信用户_" + (oid.Length >= 6 ? oid.Substring(oid.Length - 6) : oid);
                    }
                    // Any status other than "disabled" clears the flag again.
                    if (u.TryGetProperty("status", out var st))
                        _accountDisabled = st.GetString() == "disabled";
                }

                if (doc.RootElement.TryGetProperty("payload", out var pl))
                {
                    if (pl.TryGetProperty("avatar", out var av) && av.ValueKind == JsonValueKind.String)
                        _avatarUrl = av.GetString() ?? "";
                    _accountSubText = DescribeAccountSub(pl);
                    // device_count is stored only when it fits in an Int32. Otherwise the previous
                    // count stays.
                    if (pl.TryGetProperty("device_count", out var dc) && dc.TryGetInt32(out var iv))
                        _accountDeviceCount = iv;
                }

                if (doc.RootElement.TryGetProperty("mp_subscribed", out var mpEl))
                {
                    if (mpEl.ValueKind == JsonValueKind.True || mpEl.ValueKind == JsonValueKind.False)
                        _mpSubscribed = mpEl.GetBoolean();
                }

                // Persists first, then redraws, so the file and the panel show the same values.
                SaveWxSession();
                ApplyBoundState(_boundNickname);
            }
            catch { }
        }

        /// <summary>
        /// Returns true (allowed to continue) when there is no token or server, on an HTTP error
        /// status, on any exception, and when following isn't required or is already done. Only
        /// "required and not subscribed" opens the follow dialog. Every branch writes _mpSubscribed
        /// to the session file.
        /// </summary>
        private async Task<bool> EnsureMpFollowedAsync()
        {
            if (string.IsNullOrEmpty(_sessionToken) || string.IsNullOrEmpty(_subServer))
                return true;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var url = _subServer + "/api/v1/mp/status?refresh=1&token=" + Uri.EscapeDataString(_sessionToken);
                using var resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode)
                {
                    _mpSubscribed = true;
                    SaveWxSession();
                    return true;
                }
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // A response without "required" counts as required, while a missing "subscribed"
                // counts as not subscribed.
                bool required = !doc.RootElement.TryGetProperty("required", out var reqEl) || reqEl.GetBoolean();
                bool sub = doc.RootElement.TryGetProperty("subscribed", out var subEl) && subEl.GetBoolean();
                if (!required || sub)
                {
                    _mpSubscribed = true;
                    SaveWxSession();
                    return true;
                }
                _mpSubscribed = false;
                SaveWxSession();
                // A modal dialog owned by this window. Only a true dialog result counts as
                // followed; closing it (null) or false returns false.
                var dlg = new FollowServiceAccountWindow(_subServer, _sessionToken) { Owner = this };
                var ok = dlg.ShowDialog();
                _mpSubscribed = ok == true;
                SaveWxSession();
                return ok == true;
            }
            catch
            {
                _mpSubscribed = true;
                SaveWxSession();
                return true;
            }
        }

        /// <summary>
        /// Besides returning the multi-line description, this sets _payExpiryText as a side effect;
        /// ApplyBoundState later reads it through BuildSubLine. Checks run in a fixed order:
        /// disabled, revoked, none or no expiry, expired, then active.
        /// </summary>
        private string DescribeAccountSub(JsonElement pl)
        {
            var subStatus = pl.TryGetProperty("sub_status", out var ss) ? ss.GetString() : "";
            var plan = pl.TryGetProperty("plan_name", out var pn) ? pn.GetString() : "";
            // A missing or non-Int64 "expires_at" becomes 0, which is reported as no subscription
            // whatever the status says.
            long exp = pl.TryGetProperty("expires_at", out var xp) && xp.TryGetInt64(out var xv) ? xv : 0;
            _payExpiryText = BuildExpiryText(subStatus, plan, exp);

            if (subStatus == "disabled") return "账号已停用，请联系客服";
            if (subStatus == "revoked") return "订阅已停用";
            if (subStatus == "none" || exp <= 0) return "未开通订阅 · 点下方「订阅」购买";
            if (subStatus == "expired") return "订阅已过期（" + plan + "）";
            // An active status whose expiry has already passed gets the "expired" text from
            // BuildExpiryText, still followed by the recovery hint.
            return _payExpiryText + "\n（换电脑登录同一微信即可恢复）";
        }

        /// <summary>
        /// expUnix is in Unix seconds. Example: 2.3 days left gives 3 days (rounded up). 0.5 days
        /// gives 12 hours. 0.01 days is 0.24 hours, raised to 1 hour. More than 36500 days is shown
        /// as permanent.
        /// </summary>
        private static string BuildExpiryText(string status, string plan, long expUnix)
        {
            if (status == "disabled") return "账号已停用";
            if (status == "revoked") return "订阅已停用";
            if (status == "none" || expUnix <= 0) return "未开通订阅";
            if (status == "expired") return "订阅已过期";
            try
            {
                // Seconds outside the range DateTimeOffset accepts throw, and the catch returns a
                // generic "subscribed" text.
                var exp = DateTimeOffset.FromUnixTimeSeconds(expUnix);
                // Subtracting DateTimeOffset values compares instants, so the local-time
                // conversion doesn't change the result.
                var rem = exp.ToLocalTime() - DateTimeOffset.Now;
                var days = rem.TotalDays;
                if (days > 36500) return "永久有效";
                if (days >= 1) return "剩余 " + (int)Math.Ceiling(days) + " 天";
                if (days > 0) return "剩余 " + Math.Max(1, (int)(days * 24)) + " 小时";
                return "订阅已过期";
            }
            catch { return "已订阅"; }
        }

        /// <summary>清除 WebView2 微信登录 Cookie，下次登录为全新会话（不删 PDPS 安装目录）。</summary>
        private static void ClearWebView2LoginData()
        {
            try
            {
                // Deletes the whole profile folder recursively. If a file in it is still open, the
                // error is ignored and part or all of the folder can remain.
                var profilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"SolraFen\WebView2");
                if (Directory.Exists(profilePath))
                    Directory.Delete(profilePath, true);
            }
            catch { }
        }

        /// <summary>
        /// Each file is deleted in its own try, so one locked file doesn't stop the others from
        /// being removed.
        /// </summary>
        internal static void ClearPluginLocalState()
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"SolraFen");
                foreach (var n in new[] { "subscription_session.json", "subscription_bind.json", "subscription_cache.json" })
                {
                    try
                    {
                        var p = Path.Combine(dir, n);
                        if (File.Exists(p)) File.Delete(p);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Both timers are stopped and released before the window closes, so neither ticks
            // again.
            try { _loginTimer?.Stop(); _loginTimer = null; } catch { }
            try { _retryTimer?.Stop(); _retryTimer = null; } catch { }
            Close();
        }

        private void txtPdpsPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rebuilds the version label as two differently coloured runs on every edit of the
            // path, then resets the status text.
            var ver = GetVersionFromPath(txtPdpsPath.Text);
            txtVersion.Inlines.Clear();
            txtVersion.Inlines.Add(new System.Windows.Documents.Run("PDPS " + ver + " — ") { Foreground = new SolidColorBrush(Color.FromRgb(58, 90, 122)) });
            txtVersion.Inlines.Add(new System.Windows.Documents.Run("SolraFen") { Foreground = System.Windows.Media.Brushes.White });
            UpdateStatus("就绪");
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts at the current path. Accepting it changes the text box, which
            // fires txtPdpsPath_TextChanged.
            var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = txtPdpsPath.Text };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                txtPdpsPath.Text = dlg.SelectedPath;
        }

        /// <summary>
        /// Fades both silhouettes from 0.025 to 0.003 over 300 ms. A one-shot timer at 320 ms, just
        /// after the fade ends, then fades them back in over 400 ms.
        /// </summary>
        private void AnimateSilhouettesOut()
        {
            var fadeOut = new DoubleAnimation(0.025, 0.003, TimeSpan.FromMilliseconds(300));
            imgSilhouette1.BeginAnimation(OpacityProperty, fadeOut);
            imgSilhouette2.BeginAnimation(OpacityProperty, fadeOut);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            EventHandler tick = null;
            // The handler stops the timer and unsubscribes itself so it runs only once. Passing
            // null clears the finished fade before the fade-in starts.
            tick = (_, _) =>
            {
                timer.Stop();
                timer.Tick -= tick;
                imgSilhouette1.BeginAnimation(OpacityProperty, null);
                imgSilhouette2.BeginAnimation(OpacityProperty, null);
                var fadeIn = new DoubleAnimation(0.003, 0.025, TimeSpan.FromMilliseconds(400));
                imgSilhouette1.BeginAnimation(OpacityProperty, fadeIn);
                imgSilhouette2.BeginAnimation(OpacityProperty, fadeIn);
            };
            timer.Tick += tick;
            timer.Start();
        }

        /// <summary>
        /// Asks for confirmation, then locks the four action buttons while DoUninstall runs on the
        /// thread pool. A null or empty return means success, and any other string means the
        /// uninstall was incomplete.
        /// </summary>
        private async void btnUninstall_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("确认要卸载插件吗？", "确认卸载",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            btnUninstall.IsEnabled = false;
            btnDeploy.IsEnabled = false;
            btnLayoutRepair.IsEnabled = false;
            btnBrowse.IsEnabled = false;
            ClearLog();
            UpdateStatus("卸载中...", Color.FromRgb(231, 76, 60));

            try
            {
                // Running it on the thread pool keeps the window responsive during file work. The
                // status and message calls after the await run back on the UI thread.
                var err = await Task.Run(() => DoUninstall());
                if (string.IsNullOrEmpty(err))
                {
                    UpdateStatus("卸载完成", Colors.Green);
                }
                else
                {
                    UpdateStatus("卸载不完整", Colors.Red);
                    Dispatcher.Invoke(()=>MessageBox.Show(
                        "卸载未完全完成 — 权限不足，请右键以管理员身份运行本程序后重新卸载。",
                        "卸载不完整", MessageBoxButton.OK, MessageBoxImage.Warning));
                }
            }
            catch (Exception ex)
            {
                LogError("卸载异常: " + ex.Message);
                UpdateStatus("卸载失败", Colors.Red);
            }
            finally
            {
                // Runs on success, incomplete result or exception alike, so the buttons are never
                // left disabled.
                Dispatcher.Invoke(() =>
                {
                    btnUninstall.IsEnabled = true;
                    btnDeploy.IsEnabled = true;
                    btnLayoutRepair.IsEnabled = true;
                    btnBrowse.IsEnabled = true;
                });
            }
        }
    }
}
