/*
 * Runs a sign-in dialog against a subscription server, driven by a QR code that a phone scans.
 * Once privacy consent is given, StartAsync posts for a ticket. It then shows the server's login
 * page in WebView2, or, if that cannot be used, a QR PNG fetched by ticket. Either branch starts a
 * 2-second timer that polls the ticket's status, and a login-ok web message can shortcut this
 * through FetchTokenAsync. FinishAsync is the one completion point: it needs a token, looks up a
 * display name if none arrived, sets Succeeded and closes after 1.1 seconds. The _stopped flag
 * keeps late callbacks from overwriting an error or success state, and the retry button clears it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SolraFen.Licensing;

namespace SolraFen
{
    /// <summary>
    /// 订阅微信登录窗口 —— 在线版核心 UI（内嵌 WebView2 + 二维码兜底 + 会话）。
    ///
    /// 接口：
    ///   POST {srv}/api/v1/auth/qr/create            → { ticket, login_page, … }
    ///   GET  {srv}/api/v1/auth/status?ticket=…      → { status, token? }
    ///         status: pending | confirmed | expired
    ///   GET  {srv}/api/v1/auth/qr.png?ticket=…      → 二维码 PNG（WebView 不可用时的兜底）
    ///   GET  {srv}/api/v1/account/status?token=…    → { user: { nickname?, openid, … } }
    ///
    /// 交互：
    ///   · 顶部关闭按钮、Esc、按住窗体拖动。
    ///   · 重新加载：清 token/ticket 状态 → 轮询重置 → 重取二维码（含 WebView 分支）。
    ///   · 登录成功后 1.1 秒自动关闭。
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly string _server;        // 已 TrimEnd('/') 的订阅服务器根地址
        private readonly string _machineCode;   // 本机机器码
        /// <summary>
        /// Set from the create response, and null until then; retry clears it. Every status and PNG
        /// request adds it to the query string as it is.
        /// </summary>
        private string _ticket;
        /// <summary>
        /// Filled by a confirmed poll, by FetchTokenAsync or by a login-ok message, and exposed
        /// through Token. FinishAsync refuses to report success while it is empty.
        /// </summary>
        private string _token;
        /// <summary>
        /// Comes from a login-ok message or from the account lookup in FinishAsync, which falls
        /// back to a generic name.
        /// </summary>
        private string _nickname;
        private DispatcherTimer _pollTimer;
        /// <summary>
        /// Counts timer ticks since the last StartPoll; PollAsync treats tick 91 as expiry.
        /// </summary>
        private int _polls;
        /// <summary>
        /// Guards StartAsync against re-entry and is reset in its finally block, so every exit path
        /// releases it.
        /// </summary>
        private bool _busy;
        private bool _stopped;                  // true = 关窗/重载起点；阻止迟到的轮询/日志通道再弹出完成态
        private bool _wvReady;                  // CoreWebView2 已初始化
        private bool _chromeHooked;             // CHROME/CSS 注入脚本已注册（必须一次性）
        private bool _declinedPrivacy;          // 弹窗内拒绝隐私政策；Owner 据此静默退出

        /// <summary>
        /// Set only in FinishAsync, just before the success panel appears; btnClose_Click copies it
        /// into DialogResult.
        /// </summary>
        public bool Succeeded { get; private set; }
        /// <summary>弹窗内拒绝隐私政策（未确认）。</summary>
        public bool DeclinedPrivacy => _declinedPrivacy;
        public string Token => _token;
        public string Nickname => _nickname;

        // ---------- 常量 ----------

        // LocalAppData 下的 WebView2 数据目录。
        private static string WebView2DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraFen", "WebView2");

        // 0/false 关闭内嵌 WebView2，强制走原生二维码图片。
        private static bool EmbeddedEnabled
        {
            // Any exception while reading the variable is swallowed, and the embedded page stays
            // enabled. For example, "FALSE" disables it, while "no" or an unset variable does not.
            get
            {
                try
                {
                    string env = Environment.GetEnvironmentVariable("SOLRAFEN_EMBEDDED_LOGIN");
                    if (env == "0" || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase)) return false;
                }
                catch { }
                return true;
            }
        }

        // 注入页面（仅顶层）：提供与其他弹窗一致的关闭交互 + 拖动体验——
        //   ① 注入一个「关闭」角标按钮并 postMessage 关闭；
        //   ② Esc 关闭；
        //   ③ 左键按在非可点击区时回报 host-drag，由宿主 DragMove 整窗拖走。
        private const string WebChromeScript =
            "(function(){" +
            "  if(window.top!==window.self) return;" +
            "  function post(m){ try{ window.chrome.webview.postMessage(JSON.stringify(m)); }catch(e){} }" +
            "  function addClose(){" +
            "    if(!document.body || document.getElementById('__hostClose')) return;" +
            "    var b=document.createElement('div'); b.id='__hostClose'; b.textContent='✕'; b.title='关闭';" +
            "    b.style.cssText='position:fixed;top:8px;right:10px;width:26px;height:26px;line-height:24px;text-align:center;" +
            "      border-radius:13px;cursor:pointer;color:#8892a0;font-size:14px;background:rgba(255,255,255,.9);" +
            "      border:1px solid #E4E9F0;z-index:2147483647;font-family:Microsoft YaHei,sans-serif;user-select:none;';" +
            "    b.onmouseenter=function(){ b.style.background='#FFECEC'; b.style.color='#E5484D'; };" +
            "    b.onmouseleave=function(){ b.style.background='rgba(255,255,255,.9)'; b.style.color='#8892a0'; };" +
            "    b.onclick=function(){ post({type:'host-close'}); };" +
            "    document.body.appendChild(b);" +
            "  }" +
            "  if(document.body) addClose(); else document.addEventListener('DOMContentLoaded',addClose);" +
            "  document.addEventListener('keydown', function(ev){ if(ev.key==='Escape') post({type:'host-close'}); });" +
            "  document.addEventListener('mousedown', function(ev){" +
            "    if(ev.button!==0) return;" +
            "    var el=ev.target, tag=(el&&el.tagName)?el.tagName.toLowerCase():'';" +
            "    if(tag==='button'||tag==='a'||tag==='input'||tag==='iframe'||tag==='select') return;" +
            "    if(el&&el.id==='__hostClose') return;" +
            "    post({type:'host-drag'});" +
            "  });" +
            "})();";

        // 精简登录页样式（仅顶层）：
        //   · 整页白底、二维码容器居中；
        //   · 整页隐藏滚动条（html,body overflow:hidden + ::-webkit-scrollbar 全关）；
        //   · 隐藏页内注入的关闭角标。
        // 不改二维码 src / JS / 轮询 / 事件；整段包 try/catch，失败不影响任何主流程。
        private const string WebStyleScript =
            "(function(){" +
            "  if(window.top!==window.self) return;" +
            "  var css = 'html,body{height:100%!important;margin:0!important;padding:0!important;overflow:hidden!important;background:#fff!important;}' +" +
            "            'body{display:flex!important;align-items:flex-start!important;justify-content:center!important;padding-top:105px!important;box-sizing:border-box!important;}' +" +
            "            '.wrap{width:100%!important;max-width:none!important;min-height:0!important;height:auto!important;margin:0!important;padding:14px 18px!important;border:0!important;border-radius:0!important;box-shadow:none!important;background:#fff!important;display:flex!important;flex-direction:column!important;align-items:center!important;justify-content:flex-start!important;}' +" +
            "            '#login_container{display:flex!important;align-items:center!important;justify-content:center!important;flex:0 0 auto!important;overflow:visible!important;}' +" +
            "            '#login_container iframe{margin:0 auto!important;border:0!important;}' +" +
            "            '#__hostClose{display:none!important;}' +" +
            "            '::-webkit-scrollbar{width:0 !important;height:0 !important;display:none !important;}' +" +
            "            '*{scrollbar-width:none !important;-ms-overflow-style:none !important;}';" +
            "  function inject(){ try{" +
            "    var s=document.createElement('style'); s.type='text/css'; s.appendChild(document.createTextNode(css));" +
            "    (document.head||document.documentElement).appendChild(s);" +
            "  }catch(e){} }" +
            "  if(document.head||document.documentElement){inject();}" +
            "  document.addEventListener('DOMContentLoaded',inject);" +
            "})();";
        /// <summary>
        /// Builds the window state only; the network work waits for Loaded.
        /// </summary>
        public LoginWindow(string server, string machineCode)
        {
            InitializeComponent();
            _server = (server ?? "").TrimEnd('/');
            _machineCode = machineCode ?? "";

            // 窗口图标：内嵌 PDPS_net.ico
            LoadAppIcon();

            // StartAsync catches its own exceptions, so this async handler never lets one escape
            // to the dispatcher.
            Loaded += async (s, e) => await StartAsync();
            // Stops the timer so no status request fires after the window is gone.
            Closed += (s, e) => StopPoll();
        }

        // 嵌入资源 PDPS_net.ico，缺失时退回 favicon.ico；取像素最大的一帧。
        private void LoadAppIcon()
        {
            try
            {
                // Tries the first resource name, then the second; if neither exists, the window
                // keeps its default icon.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                System.IO.Stream st = asm.GetManifestResourceStream("SolraFen.PDPS_net.ico")
                                   ?? asm.GetManifestResourceStream("SolraFen.favicon.ico");
                if (st == null)
                {
                    Log("未找到内嵌图标资源");
                    return;
                }

                using (st)
                {
                    // OnLoad decodes while the stream is open, so disposing it afterwards leaves
                    // the frames usable.
                    var dec = new System.Windows.Media.Imaging.IconBitmapDecoder(
                        st, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    if (dec.Frames.Count == 0) return;
                    // Picks the widest frame. With frames of 16, 32 and 256 pixels the 256 one
                    // wins, and on a tie the earlier frame is kept.
                    var best = dec.Frames[0];
                    foreach (var f in dec.Frames)
                        if (f.PixelWidth > best.PixelWidth) best = f;
                    Icon = best;
                }
            }
            catch (Exception ex)
            {
                Log("加载应用图标失败：" + ex.Message);
            }
        }

        // ---------- 流程 ----------
        private async Task StartAsync()
        {
            // Drops a second call made while a start is already running.
            if (_busy) return;

            // 隐私政策优先于任何联网登录/WebView2；未确认则关闭窗口
            if (!PrivacyPolicy.EnsureConsent(this))
            {
                // Exposed through DeclinedPrivacy so the owner can tell a refusal apart from a
                // failed login.
                _declinedPrivacy = true;
                Close();
                return;
            }

            if (_busy) return;   // 确认弹窗会让出线程，避免与并发调用重入
            _busy = true;
            try
            {
                if (string.IsNullOrEmpty(_server))
                {
                    ShowError("未配置订阅服务器地址。");
                    return;
                }

                string loginPage = null;
                // 自建 /auth/qr/create 请求，以同时取得 ticket 与 login_page。
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // The body is an empty JSON object; the reply is read as text before the
                    // status check so an error body can be shown.
                    var resp = await http.PostAsync(_server + "/api/v1/auth/qr/create",
                        new StringContent("{}", Encoding.UTF8, "application/json"));
                    string raw = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Shows the numeric status and at most 120 characters of the body, for
                        // example "登录服务返回 500。" followed by the first line of the server's error.
                        ShowError("登录服务返回 " + (int)resp.StatusCode + "。\n" + Truncate(raw, 120));
                        return;
                    }

                    // A missing ticket leaves null and falls into the check below. A non-string
                    // ticket or malformed JSON throws and reaches the outer catch.
                    using (var doc = JsonDocument.Parse(raw))
                    {
                        _ticket = doc.RootElement.TryGetProperty("ticket", out var t) ? t.GetString() : null;
                        if (doc.RootElement.TryGetProperty("login_page", out var lp)) loginPage = lp.GetString();
                    }
                }

                if (string.IsNullOrEmpty(_ticket))
                {
                    ShowError("登录会话创建失败，请稍后重试。");
                    return;
                }

                // ① 优先按 login_page 内嵌 WebView2，不可用时自动降级
                bool embedded = EmbeddedEnabled && !string.IsNullOrEmpty(loginPage);
                if (embedded)
                {
                    embedded = await TryShowEmbeddedAsync(loginPage);
                }
                // A false result from TryShowEmbeddedAsync falls through to the PNG branch, so the
                // dialog never stays on the loading panel.
                if (embedded)
                {
                    txtFoot.Text = "请用手机微信「扫一扫」上方二维码，并在手机上点击「允许」";
                    // Polling works the same way in both branches; only the way the QR code is
                    // shown differs.
                    StartPoll();
                    return;
                }

                // ② 否则兜底：原生二维码图片
                await ShowPngAsync();
            }
            catch (Exception ex)
            {
                ShowError("加载失败：" + ex.Message);
            }
            finally
            {
                // Runs on every return above as well as after exceptions.
                _busy = false;
            }
        }

        // 内嵌 WebView2 登录页。失败返回 false → 由调用方走 PNG 兜底（绝不让弹窗卡在加载态）。
        private async Task<bool> TryShowEmbeddedAsync(string loginPage)
        {
            try
            {
                // Setup runs only until it has fully succeeded once. Later calls, such as from
                // retry, skip straight to Navigate.
                if (!_wvReady)
                {
                    // WebView2 keeps its user data under LocalAppData rather than beside the
                    // executable.
                    var env = await CoreWebView2Environment.CreateAsync(null, WebView2DataDir, null);
                    await wv.EnsureCoreWebView2Async(env);

                    // 登录页的权限请求一律允许
                    wv.CoreWebView2.PermissionRequested += (s, e) =>
                    {
                        try { e.State = CoreWebView2PermissionState.Allow; } catch { }
                    };
                    var settings = wv.CoreWebView2.Settings;
                    settings.AreDefaultContextMenusEnabled = false;
                    settings.AreDevToolsEnabled = false;
                    settings.IsStatusBarEnabled = false;
                    settings.IsZoomControlEnabled = false;

                    // Routes the page's postMessage calls (close, drag, login-ok) to OnWebMessage.
                    wv.CoreWebView2.WebMessageReceived += OnWebMessage;
                    // CHROME/CSS 随每次文档创建注入，只绑定一次；导航完成后再执行一次兜底。
                    if (!_chromeHooked)
                    {
                        try
                        {
                            // Both scripts then run at the start of every document the view loads,
                            // including reloads inside the page.
                            await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebChromeScript);
                            await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebStyleScript);
                            // Runs both scripts again after each navigation. The chrome script
                            // checks for its button id, so a rerun does not add a second close
                            // button.
                            wv.CoreWebView2.NavigationCompleted += async (s2, e2) =>
                            {
                                try { await wv.CoreWebView2.ExecuteScriptAsync(WebChromeScript); } catch { }
                                try { await wv.CoreWebView2.ExecuteScriptAsync(WebStyleScript); } catch { }
                            };
                            // Set only after all three registrations succeed. On failure the page
                            // is still shown, just without the injected close button, drag and
                            // styling.
                            _chromeHooked = true;
                        }
                        catch (Exception ex)
                        {
                            Log("注入关闭/拖动脚本失败：" + ex.Message);
                        }
                    }

                    // If anything above throws, this stays false, and the next call repeats the
                    // whole setup.
                    _wvReady = true;   // CoreWebView2 + 监听 + 脚本引导完整就绪才置位
                }

                // Navigates on every call, so each new ticket loads its own login page.
                wv.CoreWebView2.Navigate(loginPage);

                // WebView2 铺满所在单元格，不设绝对尺寸与边距。
                wv.HorizontalAlignment = HorizontalAlignment.Stretch;
                wv.VerticalAlignment = VerticalAlignment.Stretch;
                // NaN means automatic size, so the view fills its grid cell.
                wv.Width = double.NaN;
                wv.Height = double.NaN;
                wv.Margin = new Thickness(0);
                wv.Visibility = Visibility.Visible;

                grdQr.Visibility = Visibility.Visible;
                UpdateCloseOverlay();
                imgQr.Visibility = Visibility.Collapsed;
                txtQrTip.Visibility = Visibility.Collapsed;
                pnlLoading.Visibility = Visibility.Collapsed;
                return true;
            }
            catch (Exception ex)
            {
                Log("内嵌登录不可用，回退二维码模式：" + ex.Message);
                try { wv.Visibility = Visibility.Collapsed; } catch { }
                // The catch hides the view so the PNG branch can take its place.
                return false;
            }
        }

        // 窗口级关闭按钮始终可见。
        private void UpdateCloseOverlay()
        {
            try
            {
                // The catch keeps a failure here from stopping the caller.
                btnCloseTop.Visibility = Visibility.Visible;
            }
            catch { }
        }

        // ---------- 消息 ----------

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            try { raw = e.TryGetWebMessageAsString(); } catch { return; }   // 非字符串消息会抛异常
            if (string.IsNullOrEmpty(raw)) return;

            // 注入的 chrome 脚本 postMessage {type:'host-close'|'host-drag'} 时宿主关闭/拖动窗体。
            try
            {
                using (var doc = JsonDocument.Parse(raw))
                {
                    // A missing type gives null, which matches none of the cases and ends at the
                    // login-ok test.
                    string type = doc.RootElement.TryGetProperty("type", out var tt) ? tt.GetString() : null;
                    if (type == "host-close")
                    {
                        // Closing raises Closed, which stops the poll timer.
                        Close();
                        return;
                    }
                    if (type == "host-drag")
                    {
                        try
                        {
                            // Deferred at Input priority so the drag starts on the dispatcher
                            // after this callback returns. DragMove throws if the left button is
                            // no longer down, and that is ignored.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try { DragMove(); } catch { }
                            }), System.Windows.Threading.DispatcherPriority.Input);
                        }
                        catch { }
                        return;
                    }

                    // login-ok：登录页回报昵称/token
                    if (type != "login-ok") return;

                    // Empty strings never overwrite a value already held, so a later login-ok
                    // without a token keeps an earlier one.
                    if (doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
                    {
                        if (d.TryGetProperty("nickname", out var nn))
                        {
                            string v = nn.GetString();
                            if (!string.IsNullOrEmpty(v)) _nickname = v;
                        }
                        if (d.TryGetProperty("token", out var tk))
                        {
                            string v = tk.GetString();
                            if (!string.IsNullOrEmpty(v)) _token = v;
                        }
                    }
                }
            }
            catch
            {
                // Messages that are not JSON, or whose fields are not strings, are ignored.
                return;
            }

            // 主路径是轮询；此处只给 login-ok 兜底路径提速。
            Dispatcher.InvokeAsync(async () =>
            {
                if (!string.IsNullOrEmpty(_token)) await FinishAsync();
                else await FetchTokenAsync();
            });
        }

        // ---------- 二维码图片（兜底分支） ----------

        private async Task ShowPngAsync()
        {
            try
            {
                // The ticks value makes each URL distinct, so a reload does not reuse a cached
                // image.
                string url = _server + "/api/v1/auth/qr.png?ticket=" + _ticket
                    + "&t=" + DateTime.Now.Ticks;

                byte[] bytes;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) })
                    bytes = await http.GetByteArrayAsync(url);

                // Anything under 100 bytes counts as no image; an empty reply yields "（0 字节）" in
                // the error.
                if (bytes == null || bytes.Length < 100)
                    throw new InvalidOperationException(
                        "二维码图片为空（" + (bytes == null ? 0 : bytes.Length) + " 字节）");

                var img = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;   // 释放 MemoryStream 后图像仍可用
                    img.StreamSource = ms;
                    img.EndInit();
                }
                // Freezing makes the bitmap read-only and usable from any thread.
                img.Freeze();

                imgQr.Source = img;
                imgQr.Visibility = Visibility.Visible;
                wv.Visibility = Visibility.Collapsed;
                txtQrTip.Visibility = Visibility.Collapsed;
                pnlLoading.Visibility = Visibility.Collapsed;
                grdQr.Visibility = Visibility.Visible;
                pnlPngHeader.Visibility = Visibility.Visible;
                pnlFoot.Visibility = Visibility.Visible;
                txtFoot.Text = "二维码有效期 15 分钟\n请尽快使用微信「扫一扫」";
                btnCloseTop.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // ShowError sets _stopped, and returning here means no poll is started for a
                // ticket with no visible code.
                ShowError("二维码加载失败：" + ex.Message);
                return;
            }

            // 二维码显示成功后开始轮询
            StartPoll();
        }

        // ---------- 轮询 ----------

        private void StartPoll()
        {
            // Stopping first ensures only one timer is running. Ticks do not wait for one another,
            // so with a 10-second timeout several status requests can be in flight; FinishAsync
            // lets only the first confirmed result through.
            StopPoll();
            _polls = 0;
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _pollTimer.Tick += async (s, e) => await PollAsync();
            _pollTimer.Start();
        }

        private void StopPoll()
        {
            try
            {
                // The reference is dropped, so the next StartPoll creates a fresh timer; the old
                // one stays stopped.
                _pollTimer?.Stop();
                _pollTimer = null;
            }
            catch { }
        }

        private async Task PollAsync()
        {
            // A tick that fires after an error, success or close just shuts the timer down.
            if (_stopped || Succeeded) { StopPoll(); return; }
            if (string.IsNullOrEmpty(_ticket)) return;

            // 90 × 2 s = 3 min 后视为过期
            if (++_polls > 90)
            {
                StopPoll();
                ShowError("二维码已过期，请点击「重新加载」。");
                return;
            }

            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    string json = await http.GetStringAsync(
                        _server + "/api/v1/auth/status?ticket=" + _ticket);
                    using (var doc = JsonDocument.Parse(json))
                    {
                        // A missing status becomes "", which is handled like pending.
                        string status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : "";

                        if (status == "confirmed")
                        {
                            StopPoll();
                            // A confirmed reply without a token leaves _token empty, and
                            // FinishAsync then shows the missing-credential error.
                            if (doc.RootElement.TryGetProperty("token", out var tk))
                                _token = tk.GetString();
                            await FinishAsync();
                        }
                        else if (status == "expired")
                        {
                            StopPoll();
                            ShowError("二维码已过期，请点击「重新加载」。");
                        }
                        // pending：继续轮询
                    }
                }
            }
            catch
            {
                // 静默：网络抖动下一轮再试
            }
        }

        // login-ok 已到但未带 token 时，按 ticket 再查几次状态取 token。
        private async Task FetchTokenAsync()
        {
            // With no ticket nothing can be queried. This path is reached only when the token is
            // empty, so FinishAsync ends on its error.
            if (string.IsNullOrEmpty(_ticket))
            {
                await FinishAsync();
                return;
            }

            // At most 4 status requests, stopping as soon as _token is set. A request that throws
            // or returns pending or an unknown status waits 300 ms, so the worst case is about
            // 4 × (10 s timeout + 0.3 s).
            for (int i = 0; i < 4 && string.IsNullOrEmpty(_token); i++)
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    using (var doc = JsonDocument.Parse(
                        await http.GetStringAsync(_server + "/api/v1/auth/status?ticket=" + _ticket)))
                    {
                        string status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : "";
                        if (status == "confirmed")
                        {
                            // A confirmed reply without a token does not break; the loop waits and
                            // asks again.
                            if (doc.RootElement.TryGetProperty("token", out var tk))
                            {
                                _token = tk.GetString();
                                break;
                            }
                        }
                        else if (status == "expired")
                        {
                            break;      // 确定无结果
                        }
                    }
                }
                catch
                {
                    // 静默重试
                }

                // Reached after pending, unknown or failed attempts; a break skips it.
                await Task.Delay(300);
            }

            // Called whether or not a token was found; FinishAsync decides between error and
            // success.
            await FinishAsync();
        }

        // ---------- 完成 ----------

        private async Task FinishAsync()
        {
            if (_stopped) return;       // 防止重入
            // Set before the first await, so a second caller, such as a poll tick racing a
            // login-ok message, returns at the guard above.
            _stopped = true;
            StopPoll();

            if (string.IsNullOrEmpty(_token))
            {
                ShowError("登录已完成，但未取到会话凭证。请重新加载再试。");
                return;
            }

            if (string.IsNullOrEmpty(_nickname))
            {
                try
                {
                    // The token is escaped for the query here, unlike the ticket in the status
                    // requests.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    using (var doc = JsonDocument.Parse(
                        await http.GetStringAsync(
                            _server + "/api/v1/account/status?token=" + Uri.EscapeDataString(_token))))
                    {
                        if (doc.RootElement.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                        {
                            if (user.TryGetProperty("nickname", out var nick) && !string.IsNullOrEmpty(nick.GetString()))
                                _nickname = nick.GetString();
                            else if (user.TryGetProperty("openid", out var oid) && !string.IsNullOrEmpty(oid.GetString()))
                            {
                                string id = oid.GetString();
                                // The prefix is followed by the last six characters of the openid,
                                // so "oABCDEFG123456" gives "…_123456". An id shorter than six
                                // characters is used whole.
                                _nickname = "微信用户_" + (id.Length >= 6 ? id.Substring(id.Length - 6) : id);
                            }
                        }
                    }
                }
                catch
                {
                    // 静默：拿不到昵称就用默认
                }
            }
            if (string.IsNullOrEmpty(_nickname))
                _nickname = "微信用户";

            Succeeded = true;
            ShowOk(_nickname);

            // 让用户看清登录结果再关窗
            await Task.Delay(1100);
            // If retry cleared _stopped during the delay, the window stays open for the new
            // attempt.
            if (!_stopped) return;

            // Setting DialogResult throws when the window was not opened with ShowDialog; Close
            // then still runs.
            try { DialogResult = true; } catch { }
            try { Close(); } catch { }
        }

        // ---------- 状态面 ----------

        private void ShowOk(string name)
        {
            // Hides every other panel so only the success panel shows.
            pnlLoading.Visibility = Visibility.Collapsed;
            pnlErr.Visibility = Visibility.Collapsed;
            grdQr.Visibility = Visibility.Collapsed;
            pnlPngHeader.Visibility = Visibility.Collapsed;
            pnlFoot.Visibility = Visibility.Collapsed;
            pnlOk.Visibility = Visibility.Visible;
            txtOkName.Text = name;
            txtOkSub.Text = "已登录，正在返回…";
            txtFoot.Text = "订阅将跟随该微信账号，换设备登录即可恢复";
        }

        private void ShowError(string msg)
        {
            // Makes the error final: poll ticks and FinishAsync exit until retry clears the flag.
            _stopped = true;
            StopPoll();
            pnlLoading.Visibility = Visibility.Collapsed;
            grdQr.Visibility = Visibility.Collapsed;
            pnlPngHeader.Visibility = Visibility.Collapsed;
            pnlFoot.Visibility = Visibility.Collapsed;
            pnlOk.Visibility = Visibility.Collapsed;
            pnlErr.Visibility = Visibility.Visible;
            // A null message still shows readable text.
            txtErr.Text = msg ?? "未知错误";
            txtFoot.Text = "如反复失败，请检查网络或联系客服";
        }

        // ---------- UI 事件 ----------

        private async void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Resets all state that ShowError and FinishAsync left behind. The loading panel is
            // shown before StartAsync begins.
            _stopped = false;
            _token = null;
            _ticket = null;
            _polls = 0;
            pnlErr.Visibility = Visibility.Collapsed;
            pnlOk.Visibility = Visibility.Collapsed;
            grdQr.Visibility = Visibility.Collapsed;
            pnlLoading.Visibility = Visibility.Visible;
            // Blanks the old login page so it is not shown while a new ticket is created; a view
            // that was never initialized is skipped.
            try { wv.CoreWebView2?.Navigate("about:blank"); } catch { }
            await StartAsync();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            StopPoll();
            // Reports success only if FinishAsync got that far; a non-modal window throws here,
            // and the catch skips it.
            try { DialogResult = Succeeded; } catch { }
            Close();
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button down, so other button states are ignored.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        // ---------- 工具 ----------
        private static string Truncate(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Keeps the first n characters and appends an ellipsis. With n = 120, a 300-character
            // body becomes 120 characters plus "…".
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        private static void Log(string msg)
        {
            try
            {
                // Appends one timestamped line to a file in the temp folder; any I/O error is
                // ignored, so logging never breaks the dialog.
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "SolraFen_login.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
