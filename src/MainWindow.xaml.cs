/*
 * Builds the EULA text, shows it in a dialog assembled in code, and drives the online account
 * flow: WeChat login, device binding and subscription. EulaText fills a template with clause
 * strings and scalar values, then appends third-party notices that are cached after the first
 * load. It raises a static flag when a placeholder is left over, and ShowEulaDialog reads that
 * flag right after fetching the text. InitWechatLoginPanel stores the server address and machine
 * code in fields, and login, binding and subscribe all check those fields before calling the
 * server. Login runs LoginWindow, saves the token, binds the device, syncs status and then checks
 * that the service account is followed, clearing the session at any failed step. The _loginBusy
 * flag and the _loginWindowOpen reference stop a second login from starting, and the retry timer
 * skips its tick while a login is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using SolraFen.Licensing;


namespace SolraFen
{
    /// <summary>主窗口：概览 / EULA / 微信登录 / 订阅。</summary>
    public partial class MainWindow : Window
    {
        // ============================================================
        // EULA 协议正文（从 eula.html 精简提取文本）
        // ============================================================
        static string EulaText
        {
            // The text is rebuilt on every read, so changes to the clause or scalar values show up
            // the next time the dialog opens.
            get
            {
                // The order of the Replace chain matters. {CLAUSE7} is replaced before
                // {PRIVACY_VER}, and Clause7Text itself contains {PRIVACY_VER}, so the placeholder
                // brought in by the clause is substituted in the same pass. If the scalar
                // replacements ran first, that placeholder would survive into the dialog.
                var eula = EulaTemplate
                    .Replace("{CLAUSE3}", Clause3Text)
                    .Replace("{CLAUSE6}", Clause6Text)
                    .Replace("{CLAUSE7}", Clause7Text)
                    .Replace("{VER}", CurrentVersion)
                    .Replace("{APPNAME}", AppDisplayName)
                    .Replace("{EDITION}", EditionDisplay)
                    .Replace("{PRIVACY_VER}", PrivacyPolicy.PolicyVersion);
                // The check runs on the substituted template before the notices are appended, so
                // braces inside third-party license text can never set the warning flag. The flag
                // is only ever set to true here.
                if (HasUnreplacedPlaceholder(eula))
                    _eulaPlaceholderWarned = true;
                // The notices are joined after a separator block made of two 78-character lines of
                // box-drawing characters around a bilingual heading.
                return eula
                    // 附件：第三方开源组件声明（全文嵌入，运行时从嵌入资源读取）
                    + Environment.NewLine + Environment.NewLine
                    + new string('═', 78) + Environment.NewLine
                    + "附件：第三方开源组件声明（Third-Party Notices）" + Environment.NewLine
                    + new string('═', 78) + Environment.NewLine + Environment.NewLine
                    + ThirdPartyNoticesText;
            }
        }

        /// <summary>EULA/Clause 模板里是否还残留未替换的 {占位符}。</summary>
        private static bool HasUnreplacedPlaceholder(string text) => FindPlaceholders(text).Count > 0;

        /// <summary>找出 EULA/Clause 模板里所有未替换的 {占位符}（如 {CLAUSE8}、{FOO}）。</summary>
        private static List<string> FindPlaceholders(string text)
        {
            // Duplicates are dropped with List.Contains, so each distinct placeholder appears
            // once, in the order it first occurs. For example, "{CLAUSE8} {foo} {CLAUSE8} {X_1}"
            // yields ["{CLAUSE8}", "{X_1}"]; {foo} does not match because the name must start with
            // an uppercase letter.
            var list = new List<string>();
            // A null or empty text returns an empty list, so HasUnreplacedPlaceholder reports
            // false rather than throwing.
            if (string.IsNullOrEmpty(text)) return list;
            foreach (Match m in Regex.Matches(text, @"\{[A-Z][A-Z0-9_]*\}"))
                if (!list.Contains(m.Value)) list.Add(m.Value);
            return list;
        }

        /// <summary>
        /// These two values fill {APPNAME} and {EDITION} in the template.
        /// </summary>
        static string AppDisplayName  => "SolraFen_Online";
        static string EditionDisplay  => "在线版";

        /// <summary>
        /// The clause bodies use "\n" line breaks, while the appended notices section uses
        /// Environment.NewLine, so the final text mixes both styles.
        /// </summary>
        static string Clause3Text =>
            "第三条 在线版联网要求\n" +
            "3.1 本插件在线版采用在线校验机制，使用过程中需保持网络连接。\n" +
            "3.2 网络不可用时，本插件功能将不可用；网络恢复后自动恢复。\n" +
            "3.3 乙方不得通过断网、劫持域名、篡改本地校验标记等任何方式规避上述在线校验。";

        static string Clause6Text =>
            "第六条 账号与微信登录（在线版）\n" +
            "6.1 在线版提供微信扫码登录。登录通过微信开放平台的网页授权（scope=snsapi_login）完成，甲方不接触、不存储乙方的微信密码。\n" +
            "6.2 账号用于：订阅归属与跨设备恢复、设备绑定、订单对账与售后服务、安全风控。\n" +
            "6.3 乙方可在软件内执行「退出登录」解除本机绑定；解绑不影响已购买的订阅——订阅保留在账号上，重新登录即可恢复。\n" +
            "6.4 乙方不得出借、转让、共享账号，不得以自动化手段批量注册，或绕过登录与订阅校验。\n" +
            "6.5 账号相关个人信息的处理规则见第七条与《隐私政策》。";

        /// <summary>
        /// This clause carries its own {PRIVACY_VER} placeholder, which is filled only because
        /// EulaText replaces the clauses before the scalar values.
        /// </summary>
        static string Clause7Text =>
            "第七条 个人信息保护与隐私政策\n" +
            "7.1 在线版处理乙方个人信息时，遵守《中华人民共和国个人信息保护法》等法律法规，遵循合法、正当、必要与诚信原则，仅处理实现功能所必需的最小范围信息。\n" +
            "7.2 处理的信息种类、目的、方式、存储地点与期限、对外提供情形、乙方权利及行使方式，详见《隐私政策》(V{PRIVACY_VER})。该政策是本协议不可分割的组成部分，可在登录前的同意页、本窗口的「查看隐私政策」按钮中随时查阅。\n" +
            "7.3 要点提示（详细范围以《隐私政策》为准）：在线版不会取得乙方的微信昵称、手机号、好友列表或聊天内容；不采集剪贴板、键盘输入、屏幕内容、文件内容或位置信息；不出售个人信息；个人信息存储于中国境内，不涉及出境。\n" +
            "7.4 单独同意：在线版首次使用微信登录前，会单独向乙方展示《隐私政策》并征求同意。未取得同意时，客户端不创建账号、不上传任何个人信息。\n" +
            "7.5 拒绝或撤回同意的后果：拒绝同意不影响安装/部署本插件以及使用其他已授权功能，仅「微信登录 / 订阅 / 邀请奖励」不可用。乙方可通过本窗口「撤回隐私同意」按钮、退出登录，或按《隐私政策》第十一条的渠道撤回同意、删除数据、注销账号。\n" +
            "7.6 保存期限：账号相关信息保存至账号注销后 6 个月；交易记录按法律法规要求的期限保存；本机令牌在退出登录或解绑时清除。\n" +
            "7.7 未成年人：本软件不面向未满 14 周岁的儿童；如涉及，请由监护人陪同阅读并同意后使用在线功能。";

        /// <summary>
        /// The notices are resolved from up to three sources in order: the embedded resource, then
        /// a file next to the exe, then a built-in short notice. The result is cached in
        /// _thirdPartyNoticesText.
        /// </summary>
        static string ThirdPartyNoticesText
        {
            get
            {
                // Once cached, the text is never reloaded, so replacing the external file only
                // takes effect after the process restarts.
                if (_thirdPartyNoticesText != null) return _thirdPartyNoticesText;

                string? text = null;

                // 1) 优先从程序集嵌入资源读取（单 exe 分发推荐）
                try
                {
                    // The resource name must match the assembly's logical resource name exactly. A
                    // mismatch gives a null stream, and the code then falls through to the
                    // external file.
                    using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("SolraFen.THIRD-PARTY-NOTICES.txt");
                    if (stream != null)
                    {
                        // BOM detection lets a file with a UTF-16 or UTF-32 byte order mark
                        // override the UTF-8 default.
                        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                        text = reader.ReadToEnd();
                    }
                }
                catch { }

                // 2) 兜底：exe 同目录的外置文件（用户可替换）
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Any read failure is swallowed here as well, so a file that exists but cannot
                    // be read leads to the built-in notice.
                    try
                    {
                        // The path is based on BaseDirectory, which is the exe's directory, not
                        // the current working directory.
                        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
                        if (File.Exists(path))
                            text = File.ReadAllText(path, Encoding.UTF8);
                    }
                    catch { }
                }

                // 3) 最终兜底：至少保证关键声明一定出现
                if (string.IsNullOrWhiteSpace(text))
                    text =
                        "SolraFen 包含以下 MIT 许可的第三方开源组件：" + Environment.NewLine +
                        "  · PDPS_TxTools — Copyright (c) 2026 EXAMPLEDEV" + Environment.NewLine +
                        "    https://git.example/exampledev/PDPS_TxTools" + Environment.NewLine +
                        "  · EarCut — Copyright (c) 2025 SampleAuthor" + Environment.NewLine +
                        "    https://git.example/sampleauthor/EarCut" + Environment.NewLine + Environment.NewLine +
                        "完整 MIT 许可全文见随安装包分发的 THIRD-PARTY-NOTICES.txt。" + Environment.NewLine +
                        "如该文件缺失，请向发布方索取，或按上述仓库地址获取许可原文。";

                // The null-forgiving operator is valid here because the last fallback always
                // assigns a non-empty string.
                _thirdPartyNoticesText = text!;
                return _thirdPartyNoticesText;
            }
        }

        // ============================================================
        // EULA 窗口
        // ============================================================
        private void lnkEula_Click(object sender, RoutedEventArgs e)
        {
            // Any exception raised while building or showing the dialog is reported in a message
            // box instead of reaching the dispatcher.
            try { ShowEulaDialog(); }
            catch (Exception ex) { MessageBox.Show("打开协议全文失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ShowEulaDialog()
        {
            // The size is clamped to the work area minus 80. A 1366×728 work area gives 760×640,
            // and an 800×600 work area gives 720×520. The minimum sizes still apply on very small
            // screens.
            var win = new Window
            {
                Title = "最终用户许可协议（EULA）",
                Width = Math.Min(760, SystemParameters.WorkArea.Width - 80),
                Height = Math.Min(640, SystemParameters.WorkArea.Height - 80),
                MinWidth = 520, MinHeight = 380,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(11, 18, 26))
            };

            // Row 0 takes all remaining height for the scrolling text, and row 1 sizes to fit the
            // button row.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The text must be read before the flag is checked, because reading the getter is what
            // sets _eulaPlaceholderWarned.
            var eulaText = EulaText;
            if (_eulaPlaceholderWarned)
                LogLine("⚠ EULA 里仍有未替换的 {占位符}，请检查 EulaText 的替换顺序（子句要先于标量替换）", "#E74C3C");

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20, 16, 20, 8)
            };
            scroll.Content = new TextBlock
            {
                Text = eulaText,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 21,
                Foreground = new SolidColorBrush(Color.FromRgb(204, 213, 221))
            };
            Grid.SetRow(scroll, 0);
            grid.Children.Add(scroll);

            // 右下角按钮：「已阅读」关闭 EULA；「查看隐私政策」单独弹出政策窗
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 20, 16)
            };

            var btnPolicy = new Button
            {
                Content = "查看隐私政策", Height = 32, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Color.FromRgb(36, 46, 58))
            };
            // The handler catches its own exceptions, because an exception from a click handler
            // would otherwise reach the dispatcher's unhandled-exception path.
            btnPolicy.Click += (s, e) =>
            {
                try { PrivacyPolicy.Show(this); }
                catch (Exception ex) { MessageBox.Show("打开隐私政策失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            btnPanel.Children.Add(btnPolicy);

            var btnRevoke = new Button
            {
                Content = "撤回隐私同意", Height = 32, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Color.FromRgb(36, 46, 58))
            };
            // The revoke flow runs while the EULA dialog stays open; it shows its own confirmation
            // boxes on top of it.
            btnRevoke.Click += async (s, e) => await RevokePrivacyConsentAsync();
            btnPanel.Children.Add(btnRevoke);

            var btn = new Button
            {
                Content = "我已阅读", Width = 120, Height = 32, Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(AccentColor)
            };
            // The read button only closes the window. Nothing here records that the user accepted.
            btn.Click += (s, e) => win.Close();
            btnPanel.Children.Add(btn);
            Grid.SetRow(btnPanel, 1);
            grid.Children.Add(btnPanel);

            win.Content = grid;
            // ShowDialog blocks until the window closes, so the method returns only after the user
            // is done.
            win.ShowDialog();
        }

        // ============================================================
        // 撤回隐私同意
        // ============================================================
        private async Task RevokePrivacyConsentAsync()
        {
            // Nothing is changed unless the user confirms with Yes.
            var ans = MessageBox.Show(
                "撤回隐私同意将：\n" +
                "  · 清除本机保存的微信登录会话；\n" +
                "  · 需要你在下次使用「微信登录」前重新阅读并同意《隐私政策》。\n\n" +
                "你的订阅仍保留在微信账号上，重新登录即可恢复；撤回不影响本插件其他已授权功能的使用。\n\n" +
                "确认撤回？",
                "撤回隐私同意", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ans != MessageBoxResult.Yes) return;

            try
            {
                // Logout runs only when an account is bound. Any exception is swallowed so that
                // the local consent is revoked even if the server call fails.
                if (_isBound) { await LogoutAccountAsync(); ApplyBoundState(null); }
            }
            catch { }
            // The consent is revoked whether or not the logout step succeeded.
            PrivacyPolicy.Revoke();
            UpdateStatus("已撤回隐私同意（本机登录会话已清除）");
            MessageBox.Show(
                "已撤回。\n\n下次使用微信登录前会重新征求你的同意。\n如需删除账号数据、注销账号或索取个人信息副本，请按《隐私政策》第十一条的渠道联系我们。",
                "已撤回", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ============================================================
        // 帮助
        // ============================================================
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for the shell to open a web address in the default
                // browser; without it, Process.Start tries to run the address as a file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://docs.example/wiki/solrafen-help",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开帮助失败: " + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ============================================================
        // 微信登录（在线）
        // ============================================================

        /// <summary>订阅服务地址（可经环境变量 SOLRAFEN_SUB_SERVER 覆盖，便于灰度/测试）。</summary>
        internal static string ResolveSubServer()
        {
            // 优先级：环境变量（测试覆盖）> exe 同目录 SubServer.txt（已打包进安装包）> 安装包写死的默认线上域名
            // 用户升级安装包即可切换线路，免得在本地乱改这个文件
            try
            {
                var env = Environment.GetEnvironmentVariable("SOLRAFEN_SUB_SERVER");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');
                // The file is read only when the variable is unset or blank.
                var path = Path.Combine(AppContext.BaseDirectory, "SubServer.txt");
                if (File.Exists(path))
                {
                    var v = File.ReadAllText(path).Trim();
                    // A file that is empty after trimming falls through to the default, as does
                    // any exception raised while reading it.
                    if (v.Length > 0) return v.TrimEnd('/');
                }
            }
            catch { }
            return DefaultSubServerUrl;
        }

        /// <summary>主板 UUID → SHA256 → 前16十六进制，与 PDPS 关系登记一致。</summary>
        internal static string ComputeMachineCode()
        {
            try
            {
                // Only the first product entry with a non-empty UUID is used.
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var uuid = (obj["UUID"] as string)?.Trim();
                    if (!string.IsNullOrEmpty(uuid))
                    {
                        var bytes = Encoding.UTF8.GetBytes(uuid);
                        using var sha = SHA256.Create();
                        // SHA-256 yields 32 bytes, and Convert.ToHexString turns them into 64
                        // uppercase hex characters. Keeping 16 characters means the code comes
                        // from the first 8 bytes of the hash.
                        return Convert.ToHexString(sha.ComputeHash(bytes)).Substring(0, 16);
                    }
                }
            }
            catch { }
            // An empty string means WMI failed or returned no UUID. Login and subscribe both
            // refuse to proceed on an empty code, while panel setup only shows a warning.
            return "";
        }

        /// <summary>
        /// This is async void, so exceptions after the first await are not returned to the caller.
        /// </summary>
        private async void InitWechatLoginPanel()
        {
            pnlLoginGlass.Visibility = Visibility.Visible;
            pnlGongzhonghaoGlass.Visibility = Visibility.Collapsed;
            StartBlobAnimation();

            // These fields must be set before any login, bind or subscribe call, because all of
            // them read _subServer and _machineCode directly.
            _subServer = ResolveSubServer();
            _machineCode = ComputeMachineCode();

            // With no server configured, the panel shows "not configured", disables both account
            // buttons and returns without querying any account state.
            if (string.IsNullOrEmpty(_subServer))
            {
                txtQrPlaceholder.Text = "未配置";
                txtQrPlaceholder.Visibility = Visibility.Visible;
                brdAccEmpty.Visibility = Visibility.Collapsed;
                grdQrArea.ToolTip = "未配置订阅服务器（exe 同目录放 SubServer.txt）";
                btnSubscribe.IsEnabled = false;
                btnSwitchAccount.IsEnabled = false;
                return;
            }
            // A missing machine code only shows a status message here; the account area is still
            // initialised.
            if (string.IsNullOrEmpty(_machineCode))
            {
                UpdateStatus("机器码读取失败（WMI 不可用）", Color.FromRgb(224, 118, 42));
            }

            await InitLoginAreaAsync();
        }

        /// <summary>初始化账号区：恢复本地会话 → 带会话查服务端状态（跨设备恢复）；无会话则未绑定。</summary>
        private async Task InitLoginAreaAsync()
        {
            // 1) 本地已有会话令牌 → 先用它查服务端状态
            LoadWxSession();
            // The session loaded from disk is used first to ask the server for account state,
            // which is what restores the account on another device.
            await RefreshAccountStateAsync();

            // 2) 已登录时硬校验关注服务号：未关注/验证不通过则清会话、强制重登（防改本地 state.json 绕过）
            if (!await EnsureMpFollowedAsync())
            {
                // The fields are cleared in memory and then saved, so the cleared session is also
                // written to disk.
                _sessionToken = null; _boundNickname = null; _mpSubscribed = false;
                SaveWxSession();
                ApplyBoundState(null);
            }
        }

        private async Task OpenLoginWindowAsync()
        {
            // ShowDialog below pumps a nested message loop, so clicks and timer ticks can still
            // arrive while a login is running. This flag turns them away.
            if (_loginBusy) return;   // 防并发：已有登录在进行，忽略
            if (string.IsNullOrEmpty(_subServer))
            {
                MessageBox.Show("未配置订阅服务器。\n请在 exe 同目录放置 SubServer.txt（内容为服务地址），或设置环境变量 SOLRAFEN_SUB_SERVER。",
                    "微信登录", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(_machineCode))
            {
                MessageBox.Show("无法读取本机机器码（WMI 不可用），暂时无法完成登录绑定。",
                    "微信登录", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // If a login window is already open, it is brought to the front instead of opening a
            // second one.
            if (_loginWindowOpen != null)
            {
                try { _loginWindowOpen.Activate(); } catch { }
                return;
            }

            // The flag is set before the window opens and released in the finally block, so it is
            // cleared even if the dialog or binding throws.
            _loginBusy = true;
            try
            {
                var win = new LoginWindow(_subServer, _machineCode) { Owner = this };
                _loginWindowOpen = win;
                var ok = win.ShowDialog();
                // Full success needs three things: the dialog returned true, the window reports
                // success, and it returned a non-empty token.
                if (ok == true && win.Succeeded && !string.IsNullOrEmpty(win.Token))
                {
                    // 拿到服务端签发的会话令牌 → 持久化，之后凭它查/绑/解绑/订阅
                    _sessionToken = win.Token;
                    if (!string.IsNullOrWhiteSpace(win.Nickname))
                        _boundNickname = win.Nickname;
                    // The token is saved before binding. If binding fails, the lines below save an
                    // empty session again.
                    SaveWxSession();
                    // On success, BindDeviceAsync itself updates the bound state, saves the token
                    // and syncs account status.
                    if (!await BindDeviceAsync(win.Token!))   // 绑定（设备数已满则登录失败）
                    {
                        _sessionToken = null; _boundNickname = null; _isBound = false;
                        SaveWxSession();
                        ApplyBoundState(null);
                        return;
                    }
                    // The follow check that comes next relies on the account state refreshed here.
                    await SyncAccountStatusAsync();

                    // 登录成功后，再用已签发的会话令牌硬校验关注状态
                    if (!await EnsureMpFollowedAsync())
                    {
                        _sessionToken = null; _boundNickname = null; _mpSubscribed = false;
                        SaveWxSession();
                        ApplyBoundState(null);
                        MessageBox.Show(
                            "首次登录需要关注「云帆科技服务号」。\n\n请关注后重新登录。",
                            "微信登录", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // The display uses _boundNickname, which comes from LoginWindow, not the
                    // nickname worked out inside BindDeviceAsync.
                    ApplyBoundState(_boundNickname);
                    UpdateStatus($"微信登录成功：{_boundNickname ?? "微信用户"}");
                }
                else if (ok == true && win.Succeeded)
                {
                    // This case means the login succeeded but no token came back. Nothing is
                    // saved, and the user is only asked to retry.
                    UpdateStatus("登录已完成，但未取到会话凭证，请重试。");
                }
                else if (win.DeclinedPrivacy)
                {
                    // 用户点击「不同意并退出」—— 不签发凭证，也不影响插件其他功能，
                    // 只是本次不登录、不订阅。
                    UpdateStatus("未登录：你未同意《隐私政策》");
                    MessageBox.Show(
                        "你选择了不同意《隐私政策》，因此本次未登录。\n\n这不影响插件的安装/部署与其他已授权功能的使用；\n仅「微信登录 / 订阅 / 邀请奖励」不可用。\n\n如需登录，请重新点击「微信登录」并在弹出的政策页选择同意。",
                        "未登录", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("登录窗口异常：" + ex.Message);
            }
            finally
            {
                // Clearing the window reference lets a later call open a new login window.
                _loginWindowOpen = null;
                _loginBusy = false;  // 释放并发锁
            }
        }

        /// <summary>订阅服务不可达时：禁用账号区按钮，并登记定时重试（30s），恢复后自动刷新。</summary>
        private void ShowLoginUnavailable(string reason)
        {
            // The tooltip shows the server address that could not be reached, to help with
            // diagnosis.
            grdQrArea.ToolTip = $"服务未连接\n{_subServer}";
            brdAccEmpty.Visibility = Visibility.Visible;
            brdLoginOk.Visibility = Visibility.Collapsed;
            txtQrPlaceholder.Visibility = Visibility.Collapsed;
            UpdateStatus("订阅服务未连接：" + reason);

            // 30s 周期重试（登录/绑定中不打断）
            if (_retryTimer == null)
            {
                // Only one timer exists at a time. Repeated calls while a retry is already waiting
                // only refresh the UI and the status text.
                _retryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _retryTimer.Tick += async (s, e) =>
                {
                    // While a login is running, the tick returns without stopping the timer, so
                    // the retry happens on a later 30-second tick.
                    if (_loginBusy) return;
                    // The timer is stopped and nulled before the refresh, so that if the refresh
                    // fails again, its call back into this method can create a fresh timer.
                    try { _retryTimer.Stop(); _retryTimer = null; } catch { }
                    await RefreshAccountStateAsync();  // 仍失败会按真实原因再次登记
                };
                _retryTimer.Start();
            }
        }

        /// <summary>停止登录轮询（窗口关闭时）。</summary>
        private void StopLoginTimer()
        {
            // Any exception while stopping the timer is swallowed, and the field is only cleared
            // if Stop does not throw.
            try { _loginTimer?.Stop(); _loginTimer = null; } catch { }
        }

        private async Task<bool> BindDeviceAsync(string token)
        {
            try
            {
                // A new client is created for each call with a 15-second timeout. A timeout
                // throws, and the catch below turns it into a false result.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // The body sends the token together with the machine code, edition name and app
                // version.
                var bindBody = JsonSerializer.Serialize(new
                {
                    token = token,
                    machineCode = _machineCode,
                    edition = EditionName,
                    version = CurrentVersion
                });
                var resp = await http.PostAsync($"{_subServer}/api/v1/device/bind",
                    new StringContent(bindBody, Encoding.UTF8, "application/json"));
                var respJson = await resp.Content.ReadAsStringAsync();
                // A non-success HTTP status fails the bind before the body is parsed.
                if (!resp.IsSuccessStatusCode)
                {
                    UpdateStatus($"绑定失败（HTTP {(int)resp.StatusCode}）", Color.FromRgb(229, 72, 77));
                    return false;
                }
                // A body that is not valid JSON throws here, which is reported as a bind exception
                // and returns false.
                using var doc = JsonDocument.Parse(respJson);
                // Only an explicit "ok": false counts as a refusal. A response without an "ok"
                // field goes on to the success path.
                if (doc.RootElement.TryGetProperty("ok", out var okP) && okP.ValueKind == JsonValueKind.False)
                {
                    string errCode = "", errMsg = "";
                    if (doc.RootElement.TryGetProperty("error", out var ec) && ec.ValueKind == JsonValueKind.String) errCode = ec.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("message", out var em) && em.ValueKind == JsonValueKind.String) errMsg = em.GetString() ?? "";

                    // The device-limit code gets its own dialog, which shows the machine code so
                    // that an administrator can free a device slot.
                    if (errCode == "DEVICE_LIMIT_REACHED")
                    {
                        UpdateStatus("该账号已绑定 3 台电脑（上限），本机无法登录", Color.FromRgb(229, 72, 77));
                        MessageBox.Show(
                            (string.IsNullOrEmpty(errMsg) ? "该微信账号已绑定 3 台电脑（上限 3 台）。" : errMsg)
                            + "\n\n本机暂时无法使用订阅功能。\n如需在本机使用，请联系管理员解绑一台不用的电脑后重新登录。\n\n本机机器码：" + _machineCode,
                            "设备数量已达上限", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // The server's message is preferred, and the error code is shown when the
                        // message is empty.
                        UpdateStatus("绑定失败：" + (string.IsNullOrEmpty(errMsg) ? errCode : errMsg), Color.FromRgb(229, 72, 77));
                    }
                    return false;
                }
                // 解析昵称（纯结算方案：user.nickname 优先，兜底 openid 尾 6 位）
                {
                    // If there is no nickname, the last six characters of the openid are used. For
                    // example, an openid of "oAbc123456xyz" gives "微信用户_456xyz"; an openid shorter
                    // than six characters is used whole.
                    string? nick = null, openid = null;
                    if (doc.RootElement.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                    {
                        if (user.TryGetProperty("nickname", out var np)) nick = np.GetString();
                        if (user.TryGetProperty("openid",   out var op)) openid = op.GetString();
                    }
                    if (string.IsNullOrEmpty(nick) && !string.IsNullOrEmpty(openid))
                        nick = "微信用户_" + (openid.Length >= 6 ? openid.Substring(openid.Length - 6) : openid);

                    // 持久化会话令牌 — 跨设备登录/订阅恢复靠的是它
                    if (!string.IsNullOrEmpty(token))
                    {
                        // The token is saved again here, so a bind that succeeds on its own also
                        // keeps the session.
                        _sessionToken = token;
                        SaveWxSession();
                    }
                    // The nickname may still be null if the user object had neither field.
                    ApplyBoundState(nick);
                    UpdateStatus($"微信登录成功{(string.IsNullOrEmpty(nick) ? "" : "：" + nick)}");

                    // 绑定成功后，用服务端返回的真实订阅状态覆盖本地回退
                    await SyncAccountStatusAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and JSON errors all end here with a false result, so
                // the caller clears the session.
                UpdateStatus("绑定异常：" + ex.Message, Color.FromRgb(229, 72, 77));
                return false;
            }
        }

        // ============================================================
        // 订阅（订阅窗内打开套餐购买）
        // ============================================================

        private async void btnSubscribe_Click(object sender, RoutedEventArgs e)
        {
            // Both the server and the machine code are checked first, with the same messages that
            // the login path uses.
            if (string.IsNullOrEmpty(_subServer))
            {
                MessageBox.Show("未配置订阅服务器。\n请在 exe 同目录放置 SubServer.txt（内容为服务地址），或设置环境变量 SOLRAFEN_SUB_SERVER。",
                    "订阅", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(_machineCode))
            {
                MessageBox.Show("无法读取本机机器码（WMI 不可用），暂时无法完成订阅绑定。",
                    "订阅", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Subscribing needs both a bound state and a token. If either is missing, the user is
            // offered a login.
            if (!_isBound || string.IsNullOrEmpty(_sessionToken))
            {
                if (MessageBox.Show(
                        "订阅需要先登录微信账号。\n\n登录后订阅将绑定到你的微信，换电脑或重装插件都能自动恢复。\n\n现在去登录吗？",
                        "请先登录", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // After logging in, the method returns without opening the subscription
                    // window, so the user has to click again.
                    await OpenLoginWindowAsync();
                }
                return;
            }
            // 订阅/查询会话需持有会话令牌
            _subWindow = SubscriptionWindowHost.Create(_subServer, _machineCode, _sessionToken!, null);
            _subWindow.Owner = this;
            // The session is cleared only when UnbindDeviceAsync returns true.
            _subWindow.LogoutRequested += async () =>
            {
                if (await UnbindDeviceAsync())
                {
                    _sessionToken = null;          // 退出 = 清凭证
                    ClearWxSession();
                    ApplyBoundState(null);
                    _subWindow?.Close();
                }
            };
            // When the subscription window switches the account, the new token and nickname are
            // saved, and then the account state is refreshed from the server.
            _subWindow.SessionChanged += async (tok, nick) =>
            {
                // 订阅被强制切换账号时，凭证随之同步
                _sessionToken = tok;
                _boundNickname = nick;
                SaveWxSession();
                // The bound display is reset first; the refresh that follows sets it from the
                // server's answer.
                ApplyBoundState(null);
                await RefreshAccountStateAsync();
            };
            // After the modal window closes, the field is cleared and the account state is
            // refetched, so purchases made in that window show up.
            _subWindow.ShowDialog();
            _subWindow = null;
            await RefreshAccountStateAsync();
        }

        // 账号区「切换微信号」：退出当前登录 → 立刻打开微信登录窗口，扫新码重新绑定
        private async void SwitchAccountRelogin_Click(object sender, RoutedEventArgs e)
        {
            // A switch is ignored while a login is running, so the current login is not
            // interrupted.
            if (_loginBusy) return;   // 正在进行中则忽略
            try
            {
                // When bound, LogoutAccountAsync handles the server logout and its prompts. When
                // not bound, only the local session is cleared and the state is refreshed.
                if (_isBound)
                    await LogoutAccountAsync();          // 退出当前绑定（各种提示走这里）
                else
                {
                    _sessionToken = null; _boundNickname = null;
                    ClearWxSession();
                    ApplyBoundState(null);
                    await RefreshAccountStateAsync();
                }
            }
            catch { }
            // The login window opens even if the logout step threw, because exceptions above are
            // swallowed.
            await OpenLoginWindowAsync();                // 打开微信登录窗口 → 扫码绑定新号
        }

        /// <summary>
        /// Returns a completed false task after only logging a warning with the machine code; no
        /// request is sent.
        /// </summary>
        private Task<bool> UnbindDeviceAsync()
        {
            // 自助解绑已关闭：设备额度一律由管理员在后台释放，客户端这条路只做提示。
            LogWarn("自助解绑已关闭：设备名额需由管理员在后台释放（机器码 " + _machineCode + "）。");
            return Task.FromResult(false);
        }
    }
}
