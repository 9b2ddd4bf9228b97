/*
 * Starts the WPF application and picks one startup mode from the command-line flags. It first
 * installs handlers that append unhandled exceptions to a log in the temp folder and show a
 * message box unless the main window reports background mode, then writes a marker file with the
 * executable path and a flavor file. Login mode shows a login dialog and saves the token to
 * wx_session.json through PersistSharedSession only after EnsureMpFollowedForToken passes. That
 * check calls QueryMpSubscribed and may open FollowServiceAccountWindow. The referral and
 * subscription modes read the token back from the same file with ReadSessionToken.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolraFen
{
    /// <summary>
    /// 程序入口：按命令行参数选择启动模式
    /// （主界面 / 后台下载部署 / 微信登录 / 订阅中心 / 星火计划）。
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Forces software rendering for the whole process; it is set before base.OnStartup and
            // before any window is created.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            base.OnStartup(e);

            // UI-thread exceptions are marked handled, so the app keeps running after logging. The
            // message box is skipped in background mode so that mode stays silent.
            DispatcherUnhandledException += (s, args) =>
            {
                string text = $"未处理的UI异常:\n{args.Exception}";
                LogCrash(text);
                if (!SolraFen.MainWindow.IsBackgroundMode)
                {
                    System.Windows.MessageBox.Show(text, "SolraFen 错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                args.Handled = true;
            };
            // This handler cannot stop the process from terminating; it can only log and notify.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                string text = $"未处理的AppDomain异常:\n{args.ExceptionObject}";
                LogCrash(text);
                if (!SolraFen.MainWindow.IsBackgroundMode)
                {
                    System.Windows.MessageBox.Show(text, "SolraFen 致命错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            // SetObserved marks the faulted task's exception as observed after it is logged.
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                LogCrash($"未处理的任务异常:\n{args.Exception}");
                args.SetObserved();
            };

            // Runs before mode dispatch, so every startup mode refreshes the marker.
            WriteShellPathMarker();

            try
            {
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "SolraFen_NET.flavor"), "normal");
            }
            catch
            {
            }

            // Flags are matched case-insensitively, and unrecognized arguments are ignored.
            // "--subscription", "--account" and "-s" are aliases; "--tab=" is read later, only in
            // subscription mode.
            bool subscription = false;
            bool login = false;
            bool backgroundDownload = false;
            bool referral = false;
            foreach (string arg in e.Args)
            {
                if (arg.Equals("--subscription", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("--account", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
                {
                    subscription = true;
                }
                else if (arg.Equals("--login", StringComparison.OrdinalIgnoreCase))
                {
                    login = true;
                }
                else if (arg.Equals("--background-download", StringComparison.OrdinalIgnoreCase))
                {
                    backgroundDownload = true;
                }
                else if (arg.Equals("--referral", StringComparison.OrdinalIgnoreCase))
                {
                    referral = true;
                }
            }

            // Order decides conflicts: background download applies only without login or
            // subscription, then referral, then login, then subscription. For example,
            // "--background-download --login" opens login, and "--login -s" also opens login.
            if (backgroundDownload && !login && !subscription)
            {
                // 后台下载部署：不显示主界面，由下载流程自行结束进程
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    var main = new MainWindow(true);
                    main.StartBackgroundDownloadAndDeploy();
                }
                catch (Exception ex)
                {
                    LogCrash("后台下载模式启动失败: " + ex);
                    // Exit code 1 means the mode could not start; the referral, login and
                    // subscription branches use 1 the same way.
                    Shutdown(1);
                }
            }
            else if (referral && !login && !subscription && !backgroundDownload)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    var win = new ReferralWindow(SolraFen.MainWindow.ResolveSubServer(), SolraFen.MainWindow.ComputeMachineCode(), ReadSessionToken());
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    win.ShowDialog();
                    // Exit code 0 when the referral window reports Applied and 2 otherwise, so a
                    // launching process can tell the outcomes apart.
                    Shutdown(win.Applied ? 0 : 2);
                }
                catch (Exception ex)
                {
                    LogCrash("星火计划窗口启动失败: " + ex);
                    System.Windows.MessageBox.Show("打开星火计划失败：" + ex.Message, "SolraFen 星火计划", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(1);
                }
            }
            else if (login)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    // ShowDialog blocks here until the login window closes.
                    var win = new LoginWindow(SolraFen.MainWindow.ResolveSubServer(), SolraFen.MainWindow.ComputeMachineCode());
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    win.ShowDialog();
                    // A token is saved only when the window reports success and the token is
                    // non-empty.
                    if (win.Succeeded && !string.IsNullOrEmpty(win.Token))
                    {
                        // 必须关注服务号后才保存登录
                        if (EnsureMpFollowedForToken(SolraFen.MainWindow.ResolveSubServer(), win.Token))
                        {
                            // Writes mp_subscribed as true. EnsureMpFollowedForToken also returns
                            // true when the status query gave null, so this value can be
                            // unverified.
                            PersistSharedSession(win.Token, win.Nickname, true);
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("未关注「北辰工坊服务号」，本次登录未保存。\n\n请先关注公众号，再点「微信登录」。", "微信登录", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else if (win.DeclinedPrivacy)
                    {
                        System.Windows.MessageBox.Show("你选择了不同意《隐私政策》，因此本次未登录。\n\n这不影响插件其他已授权功能；仅「微信登录 / 订阅 / 邀请奖励」不可用。", "未登录", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // Exits with 0 whatever the login outcome; only a startup exception gives 1.
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    LogCrash("登录窗口模式启动失败: " + ex);
                    System.Windows.MessageBox.Show("打开登录窗口失败：" + ex.Message, "SolraFen 微信登录", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(1);
                }
            }
            else if (subscription)
            {
                // The subscription window is modeless, so the app ends when that last window
                // closes.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                try
                {
                    string? tab = null;
                    foreach (string arg in e.Args)
                    {
                        if (arg.StartsWith("--tab=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(6) skips "--tab=", so "--tab= Billing" becomes "billing".
                            // If the flag repeats, the last one wins, and without it tab stays
                            // null.
                            tab = arg.Substring(6).Trim().ToLowerInvariant();
                        }
                    }
                    SubscriptionWindow win = SubscriptionWindowHost.Create(SolraFen.MainWindow.ResolveSubServer(), SolraFen.MainWindow.ComputeMachineCode(), ReadSessionToken(), tab);
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    win.Show();
                    win.Activate();
                }
                catch (Exception ex)
                {
                    LogCrash("订阅模式启动失败: " + ex);
                    System.Windows.MessageBox.Show("打开订阅中心失败：" + ex.Message, "SolraFen 订阅中心", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(1);
                }
            }
            else
            {
                // With no recognized flag, the normal main window opens.
                new MainWindow().Show();
            }
        }

        /// <summary>记录当前可执行文件路径，供其它组件定位本程序。</summary>
        private static void WriteShellPathMarker()
        {
            try
            {
                // If the process path is unknown, no marker is written. Otherwise the file under
                // LocalApplicationData is overwritten on each start.
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath))
                    return;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraFen");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "shell_path.txt"), exePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the session_token from the roaming AppData file. It returns null if the file is
        /// missing or unparseable, if the property is absent or JSON null, or if reading throws.
        /// </summary>
        private static string? ReadSessionToken()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolraFen", "wx_session.json");
                if (!File.Exists(path))
                    return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("session_token", out var el))
                    return el.GetString();
            }
            catch
            {
            }
            return null;
        }

        /// <summary>写入共享登录会话；保留已有头像，附带机器码与保存时间。</summary>
        internal static void PersistSharedSession(string token, string nickname, bool? mpSubscribed = null)
        {
            // Every failure is swallowed, so callers get no signal when the session is not saved.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolraFen");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "wx_session.json");

                // The avatar is the only field carried over from the existing file. A missing or
                // unreadable file gives an empty avatar instead of aborting the save.
                string avatar = "";
                try
                {
                    if (File.Exists(path))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(path));
                        if (doc.RootElement.TryGetProperty("avatar", out var av) && av.ValueKind == JsonValueKind.String)
                            avatar = av.GetString() ?? "";
                    }
                }
                catch
                {
                }

                // If the machine code cannot be computed, an empty string is stored.
                string machineCode = "";
                try
                {
                    machineCode = SolraFen.MainWindow.ComputeMachineCode() ?? "";
                }
                catch
                {
                }

                // The anonymous property names become the JSON keys as written. A null
                // mpSubscribed is serialized as JSON null, and saved_at is a round-trip ISO 8601
                // UTC timestamp.
                var session = new
                {
                    session_token = token,
                    nickname = nickname ?? "",
                    avatar = avatar,
                    machine_code = machineCode,
                    mp_subscribed = mpSubscribed,
                    saved_at = DateTime.UtcNow.ToString("o"),
                };
                // Overwrites the whole file, so earlier fields other than avatar are replaced.
                File.WriteAllText(path, JsonSerializer.Serialize(session));
            }
            catch
            {
            }
        }

        /// <summary>查询服务号关注状态；服务端不要求关注时视为已关注，无法判断时返回 null。</summary>
        private static bool? QueryMpSubscribed(string server, string token)
        {
            try
            {
                // Returns null ("unknown") instead of true or false when server or token is
                // missing.
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(token))
                    return null;

                // A fresh client with an 8-second timeout. The calls below block the calling
                // thread synchronously, and a timeout ends in the catch as null.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                string url = server.TrimEnd('/') + "/api/v1/mp/status?refresh=1&token=" + Uri.EscapeDataString(token);
                using var resp = http.GetAsync(url).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    return null;

                using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // A missing or non-boolean "required" counts as required. For example,
                // {"required":false} gives true, {"subscribed":false} gives false, and
                // {"required":true} with no subscribed gives null.
                bool required = true;
                if (doc.RootElement.TryGetProperty("required", out var req)
                    && (req.ValueKind == JsonValueKind.True || req.ValueKind == JsonValueKind.False))
                {
                    required = req.GetBoolean();
                }
                if (!required)
                    return true;

                if (doc.RootElement.TryGetProperty("subscribed", out var sub)
                    && (sub.ValueKind == JsonValueKind.True || sub.ValueKind == JsonValueKind.False))
                {
                    return sub.GetBoolean();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs up to two rounds. Each round queries the status: null or true returns true at once,
        /// and false opens the follow window. A window result other than true returns false; true
        /// starts another round. After two confirmed windows, one last query decides, and null
        /// again counts as passing.
        /// </summary>
        private static bool EnsureMpFollowedForToken(string server, string token)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool? subscribed = QueryMpSubscribed(server, token);
                // Each query and window result is appended to the crash log for diagnosis.
                LogCrash("[mp] 关注状态查询 #" + (attempt + 1) + " = " + (subscribed.HasValue ? subscribed.Value.ToString() : "null"));
                if (!subscribed.HasValue || subscribed.Value)
                    return true;

                bool? result = new FollowServiceAccountWindow(server, token)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                }.ShowDialog();
                LogCrash("[mp] 关注窗返回 = " + (result.HasValue ? result.Value.ToString() : "null"));
                // GetValueOrDefault treats a null dialog result, as when the window closes without
                // setting DialogResult, as a refusal.
                if (!result.GetValueOrDefault())
                    return false;
            }
            bool? last = QueryMpSubscribed(server, token);
            return !last.HasValue || last.Value;
        }

        /// <summary>
        /// Appends a local-time stamped entry to SolraFen_Crash.log in the temp folder. Write
        /// failures are ignored, so logging never throws from inside the exception handlers.
        /// </summary>
        private static void LogCrash(string msg)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "SolraFen_Crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n\n");
            }
            catch
            {
            }
        }
    }
}
