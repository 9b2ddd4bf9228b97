/*
 * Runs the installer window's two write operations and its update channel. The deploy and
 * layout-repair handlers both disable the three action buttons, run file work through Task.Run,
 * and re-enable the buttons in finally. Layout repair overwrites every ribbon configuration file
 * under the local application data folder with an embedded standard layout, then runs the same
 * deploy. Deploy sources come from _pendingUpdateDir when an update has been downloaded, otherwise
 * from resources embedded in the executable. The update check fetches a signed manifest, downloads
 * and hash-checks each file, and records the folder and version in _pendingUpdateDir and
 * _pendingUpdateVersion, which a successful deploy from either button clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SolraFen.Licensing;

namespace SolraFen;

public partial class MainWindow : Window
{
    // ═══════════════════════════════════════════════════════════════════
    // 部署主流程
    // ═══════════════════════════════════════════════════════════════════
    private async void btnDeploy_Click(object sender, RoutedEventArgs e)
    {
        AnimateSilhouettesOut();
        // The licence checkbox gates deployment before any button is disabled, so refusing here
        // leaves the UI exactly as it was.
        if (chkEula.IsChecked != true)
        {
            MessageBox.Show(
                "请先阅读并勾选「我已阅读并同意最终用户许可协议」后再部署。",
                "请先同意许可协议",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // All three action buttons are disabled together so a second deploy, a layout repair or a
        // path change cannot start while files are being copied; the finally block restores them
        // on every exit path.
        btnDeploy.IsEnabled = false;
        btnLayoutRepair.IsEnabled = false;
        btnBrowse.IsEnabled = false;
        btnDeploy.Content = "正在部署...";
        ClearLog();
        UpdateStatus("部署中...", Colors.DarkOrange);

        try
        {
            // Captured into a local before Task.Run. The value is null when no update has been
            // downloaded; ResolveSource and ResolvePluginWebView2 then fall back to the resources
            // embedded in the executable.
            var filesDir = _pendingUpdateDir;
            // 在后台线程执行耗时的 IO 操作（复制 DLL、修改 XML 布局）
            var result = await Task.Run(() => DoDeploy(filesDir));
            var ok = result.Success;
            var failedFile = result.FailedFile;

            if (ok)
            {
                // 部署成功：把版本号 / 安装器目录 / 程序目录落盘，供菜单里的「关于」读取。
                SetDeployedVersion(String.IsNullOrEmpty(_pendingUpdateVersion) ? CurrentVersion : _pendingUpdateVersion);
                try
                {
                    // 同时记下本次用的程序目录，供菜单里的诊断取 eMPower 路径。
                    var root = txtPdpsPath.Text.Trim().TrimEnd('\\');
                    // A failure while writing this marker is swallowed, so a read-only profile
                    // folder cannot turn a finished deploy into a reported failure.
                    var markerPath = LastDeployedRootPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(markerPath));
                    File.WriteAllText(markerPath, root);
                }
                catch { }
                // 刷新菜单里的「关于」可见：把当前版本/来源发给插件，立刻可见（不等插件重启）
                PublishSelfForPlugin();
                // The pending update is cleared only after success, so a failed deploy can be
                // retried with the same downloaded files, while the next deploy after a success
                // goes back to embedded resources.
                _pendingUpdateDir = null;
                _pendingUpdateVersion = null;
                RefreshVersionDisplay();

                // 最后一步：把已有的订阅横幅 & 本机码/开关 UI 刷新到最新状态
                RefreshSubscriptionUiFromPlugin();

                UpdateStatus("部署完成", Colors.Green);
            }
            else
            {
                // The error dialog is shown only when a failed file is named; with an empty name
                // only the finally block runs, and the status set earlier ("部署中...") is left on
                // screen.
                if (!String.IsNullOrEmpty(failedFile))
                {
                    UpdateStatus("部署失败", Colors.Red);
                    var msg = GetDeployErrorMessage(failedFile);
                    var diagLog = Path.Combine(Path.GetTempPath(), "SolraFen_Deploy_Log.txt");
                    // The hint pointing to the temp-folder log is added only when that file
                    // already exists, so the dialog never points at a missing log.
                    var diagHint = File.Exists(diagLog)
                        ? $"\n\n详细原因请查看日志：\n{diagLog}"
                        : "";
                    Dispatcher.Invoke(() =>
                        MessageBox.Show(
                            $"部署失败 — {msg}{diagHint}",
                            "部署失败",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error));
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the user sees a generic dialog; the same
            // finally block still re-enables the buttons.
            LogError($"部署异常: {ex.Message}");
            UpdateStatus("部署失败", Colors.Red);
            Dispatcher.Invoke(() =>
                MessageBox.Show(
                    "部署失败 — 程序内部错误，请查看日志获取详情。",
                    "部署异常",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error));
        }
        finally
        {
            Dispatcher.Invoke(() =>
            {
                btnDeploy.IsEnabled = true;
                btnLayoutRepair.IsEnabled = true;
                btnBrowse.IsEnabled = true;
                btnDeploy.Content = "开始部署";
            });
        }
    }

    // ═══════════════════════════════════════════════════════════════════
    // 布局替换（不部署插件，单独操作）
    // ═══════════════════════════════════════════════════════════════════
    private async void btnLayoutRepair_Click(object sender, RoutedEventArgs e)
    {
        // Layout repair also ends in a deploy, so it requires the same licence consent as the
        // deploy button.
        if (chkEula.IsChecked != true)
        {
            MessageBox.Show(
                "布局修复完成后会自动重新部署插件。\n请先阅读并勾选「我已阅读并同意最终用户许可协议」。",
                "请先同意许可协议",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // 检测当前布局语言
        var detectedLang = "English";
        // These defaults stay in place when the configuration folder is missing, when no file
        // qualifies, or when the background scan throws, which is swallowed.
        var detectedMainPanelName = "";
        try
        {
            await Task.Run(() =>
            {
                var glRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Tecnomatix\GeneralConfiguration");
                if (!Directory.Exists(glRoot)) return;
                // Detection uses the first file whose text is longer than 100 characters; shorter
                // or unreadable files are skipped, and the break stops at the first qualifying
                // file.
                foreach (var f in Directory.GetFiles(glRoot, "RibbonConfiguration.xml", SearchOption.AllDirectories))
                {
                    try
                    {
                        var xml = File.ReadAllText(f, System.Text.Encoding.UTF8);
                        if (xml.Length > 100)
                        {
                            detectedLang = DetectLayoutLanguage(xml);
                            detectedMainPanelName = GetMainPanelName(xml);
                            break;
                        }
                    }
                    catch { }
                }
            });
        }
        catch { }

        // 版本选择对话框
        var langName = detectedLang == "Chinese" ? "中文版" : "English 版";
        // mpInfo is shown only when a MainPanel name was found, so the dialog omits the line when
        // detection fell back to defaults.
        var mpInfo = String.IsNullOrEmpty(detectedMainPanelName) ? "" : $"（MainPanel 菜单名：\"{detectedMainPanelName}\"）";
        var msg =
            $"检测到您当前的布局为：{langName}\n{mpInfo}\n\n" +
            "布局修复会先用「标准布局」完整替换所有 PDPS 工具栏布局\n" +
            "（原文件自动备份为 .bak_<时间戳>），然后自动重新部署插件按钮。\n\n" +
            $"请选择要应用的标准布局：";

        // The default button follows the detected language: Yes for a Chinese layout, No
        // otherwise.
        var result = MessageBox.Show(
            msg,
            "布局修复 — 选择布局版本",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            detectedLang == "Chinese" ? MessageBoxResult.Yes : MessageBoxResult.No);

        if (result == MessageBoxResult.Cancel) return;

        string chooseLang;
        // Yes applies the Chinese layout and No the English one, so the default button is the
        // detected language. Both reach a full replacement, and only Cancel leaves the files
        // untouched.
        if (result == MessageBoxResult.Yes)
            chooseLang = "Chinese";
        else
            chooseLang = "English";

        // The buttons are locked only after the user has chosen a layout, so cancelling the dialog
        // does not change them.
        btnLayoutRepair.IsEnabled = false;
        btnDeploy.IsEnabled = false;
        btnBrowse.IsEnabled = false;
        btnDeploy.Content = "修复后部署...";
        ClearLog();
        UpdateStatus("布局修复中...", Color.FromRgb(37, 99, 235));

        try
        {
            // If no file was replaced, the handler returns before deploying; the return still runs
            // the finally block that re-enables the buttons.
            var ok = await Task.Run(() => DoLayoutRepair(chooseLang));
            if (!ok)
            {
                UpdateStatus("布局修复失败", Colors.Red);
                return;
            }

            UpdateStatus("布局已替换，正在重新部署...", Colors.DarkOrange);
            // The deploy that follows repair uses the same source rule as the deploy button:
            // downloaded update files if pending, embedded resources otherwise.
            var filesDir = _pendingUpdateDir;
            var deployResult = await Task.Run(() => DoDeploy(filesDir));
            var deployOk = deployResult.Success;
            var failedFile = deployResult.FailedFile;

            if (deployOk)
            {
                // This success branch repeats the deploy button's bookkeeping: record the version
                // and program folder, publish for the plugin, clear the pending update and refresh
                // the UI.
                SetDeployedVersion(String.IsNullOrEmpty(_pendingUpdateVersion) ? CurrentVersion : _pendingUpdateVersion);
                try
                {
                    // 同时记下本次用的程序目录（供诊断取 eMPower 路径）
                    var root = txtPdpsPath.Text.Trim().TrimEnd('\\');
                    Directory.CreateDirectory(Path.GetDirectoryName(LastDeployedRootPath));
                    File.WriteAllText(LastDeployedRootPath, root);
                }
                catch { }
                PublishSelfForPlugin();  // 刷新任务选项卡「关于」可见
                _pendingUpdateDir = null;
                _pendingUpdateVersion = null;
                RefreshVersionDisplay();

                // 最后一步：把已有的订阅横幅 & 本机码/开关 UI 刷新到最新状态
                RefreshSubscriptionUiFromPlugin();

                UpdateStatus("布局修复并部署完成", Colors.Green);
            }
            else
            {
                // At this point the layout files are already overwritten and backed up; only the
                // plugin step failed, so the message tells the user to retry with the deploy
                // button instead of repeating the repair.
                UpdateStatus("布局已替换，但部署失败", Colors.Red);
                var deployMsg = GetDeployErrorMessage(failedFile);
                var diagLog = Path.Combine(Path.GetTempPath(), "SolraFen_Deploy_Log.txt");
                var diagHint = File.Exists(diagLog) ? $"\n\n详细原因请查看日志：\n{diagLog}" : "";
                Dispatcher.Invoke(() =>
                    MessageBox.Show(
                        $"标准布局已替换，但插件部署失败 — {deployMsg}{diagHint}\n\n请查看日志后点「开始部署」重试。",
                        "布局修复 — 部署失败",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error));
            }
        }
        catch (Exception ex)
        {
            LogError($"布局修复/部署异常: {ex.Message}");
            UpdateStatus("布局修复失败", Colors.Red);
            // Unlike the deploy button, this dialog shows the raw exception message.
            Dispatcher.Invoke(() =>
                MessageBox.Show($"布局修复失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error));
        }
        finally
        {
            Dispatcher.Invoke(() =>
            {
                btnLayoutRepair.IsEnabled = true;
                btnDeploy.IsEnabled = true;
                btnBrowse.IsEnabled = true;
                btnDeploy.Content = "开始部署";
            });
        }
    }

    /// <summary>
    /// 从布局 XML 中提取 MainPanel 的 Name 字段值（工具栏菜单名）。
    /// 注：只匹配第一个 &lt;MainPanel&gt; 紧邻的 &lt;Name&gt;，不要匹配整个文件里所有 Name。
    /// </summary>
    private static string GetMainPanelName(string xmlContent)
    {
        // Ordinal search for the first MainPanel, then the first <Name> after it. For
        // "<MainPanel><Name>File</Name>", nameIdx is 11, and "</Name>" starts at 21, so
        // Substring(17, 21 - 11 - 6) returns "File"; 6 is the length of "<Name>".
        var mpIdx = xmlContent.IndexOf("<MainPanel>", StringComparison.Ordinal);
        if (mpIdx < 0) return "";
        var nameIdx = xmlContent.IndexOf("<Name>", mpIdx, StringComparison.Ordinal);
        var nameEnd = nameIdx >= 0 ? xmlContent.IndexOf("</Name>", nameIdx, StringComparison.Ordinal) : -1;
        // nameEnd > nameIdx rules out a missing closing tag (-1); any case without a usable pair
        // returns an empty string.
        if (nameIdx >= 0 && nameEnd > nameIdx)
            return xmlContent.Substring(nameIdx + 6, nameEnd - nameIdx - 6);
        return "";
    }

    /// <summary>
    /// 检测 RibbonConfiguration.xml 是否为中文布局（通过 MainPanel 的 Name 字段 = 文件/File）。
    /// SystemFlowSimulation 等模块也用英文 Tab 名（Study/Kinematics 等），但 MainPanel 是
    /// 区分 PDPS 布局的关键标识：PDPSRibbonConfiguration 的 MainPanel = "文件"。
    /// 只匹配 MainPanel 紧邻的第一个 Name，不要匹配整个文件里所有 Name 元素。
    /// </summary>
    private static string DetectLayoutLanguage(string xmlContent)
    {
        // 只取 MainPanel 紧邻的那一个 <Name>（这是菜单名，如 "文件" 或 "File"）
        var mpIdx = xmlContent.IndexOf("<MainPanel>", StringComparison.Ordinal);
        // The MainPanel name decides the result only when it is exactly "文件" or "File"; any other
        // name falls through to the comment and tab-name checks.
        if (mpIdx >= 0)
        {
            var nameIdx = xmlContent.IndexOf("<Name>", mpIdx, StringComparison.Ordinal);
            var nameEnd = nameIdx >= 0 ? xmlContent.IndexOf("</Name>", nameIdx, StringComparison.Ordinal) : -1;
            if (nameIdx >= 0 && nameEnd > nameIdx)
            {
                var mainPanelName = xmlContent.Substring(nameIdx + 6, nameEnd - nameIdx - 6);
                if (mainPanelName == "文件") return "Chinese";
                if (mainPanelName == "File") return "English";
            }
        }

        // 注释 fallback：English 版 PDPSRibbonConfiguration 有特定注释
        if (xmlContent.Contains("<!--Process Simulate") || xmlContent.Contains("<!--Process Designer") ||
            xmlContent.Contains("This file contains the definition of the layout"))
            return "English";

        // 最后用 Tab Name 判断（SystemFlowSimulation/PDPSValidation 可能用中文）
        string[] chineseMarkers = { "主页", "视图", "应用模块", "研究", "运动学", "物流", "特殊数据", "准备", "工具栏" };
        // Each marker must appear as a whole <Name>…</Name> element, so a Chinese word appearing
        // elsewhere in the file does not count.
        foreach (var marker in chineseMarkers)
            if (xmlContent.Contains($"<Name>{marker}</Name>")) return "Chinese";

        // With no match at any stage, including an empty string, the layout is reported as
        // English.
        return "English";
    }

    /// <summary>
    /// 执行布局文件重置（在独立线程中运行，避免阻塞 UI）。
    /// 使用全量替换：将所有 RibbonConfiguration.xml 完整覆盖为标准布局，原文件备份为 .bak_&lt;时间戳&gt;。
    /// 返回 true 表示成功，供 btnLayoutRepair_Click 继续执行部署步骤。
    /// </summary>
    private bool DoLayoutRepair(string chooseLang)
    {
        // Same root folder the click handler scans; every RibbonConfiguration.xml in any subfolder
        // is a target.
        var glRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Tecnomatix\GeneralConfiguration");

        LogInfo("════════════════════════════════════════════");
        LogLine("  布局修复工具 —— 标准布局全量替换", "#2563EB");
        LogLine($"  {DateTime.Now:yyyy-MM-dd HH:mm:ss}", "#667788");
        LogInfo("════════════════════════════════════════════");
        LogInfo("");

        if (!Directory.Exists(glRoot))
        {
            LogError("GeneralConfiguration 目录不存在。");
            return false;
        }

        // Files are listed once up front; the count logged here is the denominator in the final
        // "x/y" summary.
        var files = Directory.GetFiles(glRoot, "RibbonConfiguration.xml", SearchOption.AllDirectories);
        LogGray($"  找到 {files.Length} 个 RibbonConfiguration.xml");

        if (files.Length == 0)
        {
            LogWarn("未找到任何 RibbonConfiguration.xml。");
            return false;
        }

        LogLine($"  用户选择布局: {(chooseLang == "Chinese" ? "中文版" : "English版")}", "#1ABC9C");

        // 提取标准布局 XML
        var standardXml = chooseLang == "Chinese" ? "Chinese_RibbonConfiguration.xml" : "English_RibbonConfiguration.xml";
        string standardPath;
        // Extraction throws FileNotFoundException when the resource is missing; that is turned
        // into a logged error and a false return, so no file has been touched yet.
        try { standardPath = ExtractEmbedded(standardXml); }
        catch (Exception ex)
        {
            LogError($"提取标准布局失败: {ex.Message}（请确认资源已编入 exe）");
            return false;
        }
        // The standard content is read once and written to every target, so all configuration
        // folders end up byte-identical apart from their backups.
        var standardContent = File.ReadAllText(standardPath, System.Text.Encoding.UTF8);
        LogOk($"已加载标准布局: {standardXml} ({standardContent.Length:N0} 字符)");

        var utf8Bom = new System.Text.UTF8Encoding(true);
        // A single timestamp is shared by all backups in one run, so backups made together can be
        // matched by their suffix.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var fixedCount = 0;

        foreach (var target in files)
        {
            var folderName = Path.GetFileName(Path.GetDirectoryName(target));
            try
            {
                // 备份原文件
                var backup = target + ".bak_" + timestamp;
                // overwrite: false makes the copy throw if a backup with the same name already
                // exists, for example when a run is repeated within the same second; the catch
                // below then skips that file and leaves it unreplaced, because the write comes
                // after the copy.
                File.Copy(target, backup, overwrite: false);
                LogGray("    备份: " + folderName + " → " + Path.GetFileName(backup));

                // 全量替换为标准布局
                File.WriteAllText(target, standardContent, utf8Bom);
                LogOk("已替换: " + folderName);
                fixedCount++;
            }
            catch (Exception ex) { LogError($"{folderName}: {ex.GetType().Name}: {ex.Message}"); }
        }

        LogInfo("");
        LogLine($"  布局替换完成：{fixedCount}/{files.Length} 个文件已覆盖，接着自动重新部署插件按钮。", "#27AE60");
        // Success means at least one file was replaced; for example, 3 of 5 replaced still returns
        // true, so the caller goes on to deploy.
        return fixedCount > 0;
    }

    // ═══════════════════════════════════════════════════════════════════
    // 辅助方法（日志/状态/路径/嵌入资源）
    // ═══════════════════════════════════════════════════════════════════
    private void LogLine(string text, string colorHex = null)
    {
        // Every log call goes through Dispatcher.Invoke, so it can be called from the Task.Run
        // threads used by layout repair and deploy; it blocks the caller until the paragraph is
        // added.
        Dispatcher.Invoke(() =>
        {
            var paragraph = new System.Windows.Documents.Paragraph { Margin = new System.Windows.Thickness(0), LineHeight = 12 };
            var run = new System.Windows.Documents.Run(text)
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 8.5,
                Foreground = string.IsNullOrEmpty(colorHex) ? new SolidColorBrush(Color.FromRgb(204, 213, 221)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex))
            };
            paragraph.Inlines.Add(run);
            logBox.Document.Blocks.Add(paragraph);
            logBox.ScrollToEnd();
        });
    }

    private void LogOk(string msg) => LogLine("  ✓ " + msg, "#4ADE80");
    private void LogError(string msg) => LogLine("  ✗ " + msg, "#F87171");
    private void LogWarn(string msg) => LogLine("  ⚠ " + msg, "#94A3B8");
    private void LogInfo(string msg) => LogLine(msg, "#CCD5DD");
    private void LogGray(string msg) => LogLine(msg, "#667788");

    /// <summary>
    /// Clears the whole log document; both click handlers call it before starting, so the log only
    /// shows the current run.
    /// </summary>
    private void ClearLog()
    {
        Dispatcher.Invoke(() => logBox.Document.Blocks.Clear());
    }

    private void UpdateStatus(string text, Color? color = null)
    {
        Dispatcher.Invoke(() =>
        {
            txtStatus.Text = text;
            // Passing a color paints both the status text and the dot; passing none resets them to
            // the default text color and the theme accent.
            if (color.HasValue)
            {
                var brush = new SolidColorBrush(color.Value);
                txtStatus.Foreground = brush;
                statusDot.Fill = brush;
            }
            else
            {
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(58, 90, 122));
                statusDot.Fill = new SolidColorBrush(ThemeBaseAccent);
            }
        });
    }

    /// <summary>
    /// Three lookups in order, each returning at the first existing folder: the environment
    /// variable, the shared install path on C: then D:, and a scan of Program Files for Tecnomatix*
    /// folders. An empty string means nothing was found.
    /// </summary>
    private static string GetDefaultPdpsPath()
    {
        // 1) 环境变量 TECNOMATIX_PATH
        var tecnomatixPath = Environment.GetEnvironmentVariable("TECNOMATIX_PATH");
        if (!String.IsNullOrEmpty(tecnomatixPath))
        {
            var candidate = Path.Combine(tecnomatixPath, "eMPower");
            if (Directory.Exists(candidate)) return candidate;
        }

        // 2) 标准安装位置：<盘符>\Program Files\TecnomatixShared\TecnomatixCurrent\eMPower
        foreach (var drive in new[] { "C:\\", "D:\\" })
        {
            var sharedPath = Path.Combine(drive, "Program Files\\TecnomatixShared\\TecnomatixCurrent\\eMPower");
            if (Directory.Exists(sharedPath)) return sharedPath;
        }

        // 3) 最后：扫盘找 Tecnomatix* 目录（跳过共享运行时目录）
        //    如果找到多个则按文件版本号前两段从高到低排序
        foreach (var root in new[] { "C:\\Program Files", "D:\\Program Files" })
        {
            try
            {
                var candidates = new List<(string Path, long Major, long Revision)>();
                foreach (var d in Directory.GetDirectories(root, "Tecnomatix*"))
                {
                    var name = Path.GetFileName(d);
                    // 跳过共享运行时目录
                    if (name.Equals("TecnomatixShared", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var emp = Path.Combine(d, "eMPower");
                    if (Directory.Exists(emp))
                    {
                        // A folder whose DLL is missing or has no parseable version keeps 0.0, so
                        // it still counts as a candidate but sorts after any versioned one.
                        long major = 0, rev = 0;
                        try
                        {
                            var dllPath = Path.Combine(emp, "Tecnomatix.Engineering.dll");
                            if (File.Exists(dllPath))
                            {
                                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
                                var parts = fv?.Split('.');
                                if (parts != null && parts.Length >= 2)
                                {
                                    long.TryParse(parts[0], out major);
                                    long.TryParse(parts[1], out rev);
                                }
                            }
                        }
                        catch { }
                        candidates.Add((emp, major, rev));
                    }
                }
                if (candidates.Count > 0)
                {
                    // Sorted in descending order by major and then revision: (2402, 0) comes
                    // before (2302, 5), and (2402, 1) before (2402, 0).
                    candidates.Sort((a, b) =>
                    {
                        var cmp = b.Major.CompareTo(a.Major);   // 主版本从高到低
                        return cmp != 0 ? cmp : b.Revision.CompareTo(a.Revision);  // 主序相同时修订号从高到低
                    });
                    // The C: scan wins whenever it finds any candidate; D: is only scanned when C:
                    // yields none or throws.
                    return candidates[0].Path;
                }
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// 从安装根路径推断 Siemens 官方版本号。
    /// 优先检查 Tecnomatix.Engineering.dll 的文件版本，
    /// 再退到上一级目录名末段（Tecnomatix_2602 → 2602），否则用该文件夹名。
    /// </summary>
    private static string GetVersionFromPath(string path)
    {
        // The DLL's file version is returned as it stands, possibly with four parts; the
        // folder-name fallback applies only when the DLL is missing or has an empty version.
        try
        {
            // 方法1：通过 Tecnomatix.Engineering.dll 文件版本获取完整版本号
            var dllPath = Path.Combine(path, "Tecnomatix.Engineering.dll");
            if (File.Exists(dllPath))
            {
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
                if (!String.IsNullOrEmpty(fv)) return fv;
            }

            // 方法2：从程序目录名提取版本（Tecnomatix_2602 → 2602）
            var parent = Directory.GetParent(path.Trim().TrimEnd('\\'))?.FullName;
            if (parent != null)
            {
                var idx = parent.LastIndexOf("Tecnomatix_");
                if (idx >= 0) return parent.Substring(idx + "Tecnomatix_".Length);
                return new DirectoryInfo(parent).Name;
            }
        }
        catch { }

        // "?" is returned when both methods fail, when the path has no parent, or when anything
        // throws.
        return "?";
    }

    /// <summary>检测文件是否被其他进程锁定</summary>
    private static bool IsFileLocked(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            // An exclusive open (FileShare.None) fails with IOException when another process holds
            // the file; that is read as locked. Any other exception, such as access denied, counts
            // as not locked, and a missing file is never locked.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch { return false; }
    }

    private static string ExtractEmbedded(string name)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Extracted to a fixed temp path and overwritten on every call. The manifest resource name
        // is "SolraFen." plus name; a missing resource throws FileNotFoundException.
        var outPath = Path.Combine(Path.GetTempPath(), "SolraFen_Deploy", name);
        Directory.CreateDirectory(Path.GetDirectoryName(outPath));

        using (var stream = asm.GetManifestResourceStream("SolraFen." + name))
        {
            if (stream == null)
                throw new FileNotFoundException("Embedded resource not found: SolraFen." + name);
            // File.Create truncates an existing extraction, so each call writes a fresh copy over
            // the previous one.
            using var fs = File.Create(outPath);
            stream.CopyTo(fs);
        }
        return outPath;
    }

    /// <summary>
    /// 返回部署需要的文件路径：如果有更新内容（filesDir 非空），从那里找；否则用内嵌资源。
    /// </summary>
    private static string ResolveSource(string name, string filesDir)
    {
        // An update folder overrides embedded resources file by file: a name missing from the
        // folder is still extracted from the executable, so an update can ship only the files that
        // changed.
        if (!String.IsNullOrEmpty(filesDir))
        {
            var updPath = Path.Combine(filesDir, name);
            if (File.Exists(updPath)) return updPath;
        }
        return ExtractEmbedded(name);
    }

    /// <summary>把插件依赖的 WebView2 运行时文件从内嵌资源提取到临时目录；
    /// 找不到资源或提取失败时返回 null。</summary>
    private static string ExtractPluginWebView2(string name)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // WebView2 files are extracted into their own subfolder with the resource prefix
            // "SolraFen.PluginWebView2.", separate from the ordinary resources.
            var dir = Path.Combine(Path.GetTempPath(), "SolraFen_Deploy", "_plugin_wv2");
            Directory.CreateDirectory(dir);
            var outPath = Path.Combine(dir, name);
            using (var stream = asm.GetManifestResourceStream("SolraFen.PluginWebView2." + name))
            {
                // Unlike ExtractEmbedded, a missing resource or any failure returns null instead
                // of throwing; DeployPluginWebView2 treats null as "skip this file".
                if (stream == null) return null;
                using var fs = File.Create(outPath);
                stream.CopyTo(fs);
            }
            return outPath;
        }
        catch { return null; }
    }

    /// <summary>跟 ResolveSource 一样支持联网更新覆盖：filesDir/PluginWebView2/&lt;name&gt; &gt; 内嵌。</summary>
    private static string ResolvePluginWebView2(string name, string filesDir)
    {
        if (!String.IsNullOrEmpty(filesDir))
        {
            // Override files must sit in a PluginWebView2 subfolder of the update folder,
            // mirroring the resource prefix.
            var updPath = Path.Combine(filesDir, "PluginWebView2", name);
            if (File.Exists(updPath)) return updPath;
        }
        return ExtractPluginWebView2(name);
    }

    private static Version SafeFileVersion(string path)
    {
        try
        {
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
            // Returns null when the file has no version resource, the string does not parse, or
            // reading throws; ShouldCopyDependency treats null as "copy anyway".
            return Version.TryParse(v, out var ver) ? ver : null;
        }
        catch { return null; }
    }

    /// <summary>源文件版本 >= 目标版本才复制（保护其他插件可能装过的更高版本 WebView2 运行时）。</summary>
    private static bool ShouldCopyDependency(string src, string dst)
    {
        if (!File.Exists(dst)) return true;
        var sv = SafeFileVersion(src);
        var dv = SafeFileVersion(dst);
        if (sv == null || dv == null) return true;   // 任一方无版本号信息时仍然复制
        // Example: a source at 1.0.2 against an installed 1.0.5 returns false, so the newer copy
        // already in the target folder is kept; equal versions are copied again.
        return sv >= dv;
    }

    /// <summary>离线使用的两份合规文件：第三方组件清单 + PDPS 插件隐私政策。
    /// 写到每个目标程序目录——离线用户也能随时查看；均为纯文本，覆盖安全。</summary>
    private void DeployLegalFiles(string targetDir)
    {
        // A missing or empty target folder is silently skipped; a write failure is only logged in
        // grey, so the legal files never fail a deploy.
        if (String.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir)) return;
        try
        {
            var utf8Bom = new System.Text.UTF8Encoding(true);
            File.WriteAllText(Path.Combine(targetDir, "THIRD-PARTY-NOTICES.txt"), ThirdPartyNoticesText, utf8Bom);
            File.WriteAllText(Path.Combine(targetDir, "PRIVACY-POLICY.txt"), Licensing.PrivacyPolicy.Text, utf8Bom);
            LogGray("  + THIRD-PARTY-NOTICES.txt / PRIVACY-POLICY.txt");
        }
        catch (Exception ex) { LogGray("  skip legal files: " + ex.Message); }
    }

    private void DeployPluginWebView2(string targetDir, string filesDir)
    {
        if (String.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir)) return;
        // Each dependency is handled independently; a failure on one is logged and the loop
        // continues with the next.
        foreach (var dep in PluginWebView2Deps)
        {
            try
            {
                var src = ResolvePluginWebView2(dep, filesDir);
                if (String.IsNullOrEmpty(src) || !File.Exists(src))
                {
                    LogGray("  skip " + dep + " (无内嵌资源)");
                    continue;
                }
                var dst = Path.Combine(targetDir, dep);
                if (ShouldCopyDependency(src, dst))
                {
                    File.Copy(src, dst, overwrite: true);
                    // The logged version is the source's, which matches what was just copied; a
                    // null version logs as empty text.
                    LogGray("  + " + dep + " " + SafeFileVersion(src));
                }
                else
                {
                    LogGray("  = " + dep + " 保持更高版本 " + SafeFileVersion(dst));
                }
            }
            catch (Exception depEx) { LogGray("  skip " + dep + ": " + depEx.Message); }
        }
    }

    /// <summary>比较版本号，支持 "1.3.3" 与带修订号的 "1.3.3-5"。
    /// 先逐段比较点分版本（最多 4 段）；各段相同时修订号大的更新；
    /// 任一方无法解析时退回按字符串序比较。</summary>
    private static bool IsNewerVersion(string candidate, string current)
    {
        // 字符串形式：1.3.3 或 1.3.3-5
        if (TryParseVersion(candidate, out var cand, out var candRev) && TryParseVersion(current, out var cur, out var curRev))
        {
            // 段逐一比较
            for (int i = 0; i < 4; i++)
            {
                // Numeric per segment, so "1.3.10" is newer than "1.3.9", whereas the ordinal
                // fallback would rank it lower.
                if (cand[i] != cur[i]) return cand[i] > cur[i];
            }
            // 段都相同：候选有补丁就是更新
            return candRev > curRev;
        }
        // Reached when either string fails to parse, such as "1.3.3a" or an empty value; ordinal
        // order then decides.
        return string.CompareOrdinal(candidate, current) > 0;
    }

    /// <summary>解析 "1.3.3" 或 "1.3.3-5" 为（4段基础版本, 修订号）。缺省的段与修订号为 0；含非数字段时返回 false。</summary>
    private static bool TryParseVersion(string s, out int[] baseParts, out int rev)
    {
        baseParts = null; rev = 0;
        if (string.IsNullOrEmpty(s)) return false;
        s = s.Trim();
        var dash = s.IndexOf('-');
        string head = dash >= 0 ? s.Substring(0, dash) : s;
        string tail = dash >= 0 ? s.Substring(dash + 1) : null;
        var segs = head.Split('.');
        // Split always returns at least one element, so only more than four segments are rejected
        // here; an empty segment, as in "1..2", fails int.TryParse below.
        if (segs.Length < 1 || segs.Length > 4) return false;   // 比如 "3.0" 也 OK；"1.0.0.0.0" 不 OK
        var parts = new int[4];
        for (int i = 0; i < segs.Length; i++)
        {
            if (!int.TryParse(segs[i], out int n) || n < 0) return false;
            parts[i] = n;
        }
        if (tail != null)
        {
            // The revision after the first dash must be a non-negative integer: "1.3.3-5" gives 5,
            // while "1.3.3-rc" or "1.3.3-" makes the whole parse fail.
            if (!int.TryParse(tail, out int r) || r < 0) return false;
            rev = r;
        }
        baseParts = parts;
        return true;
    }

    /// <summary>返回更新清单地址：优先读取 UpdateServer.txt，否则用默认地址。</summary>
    private static string ResolveManifestUrl()
    {
        try
        {
            // The override file is read from the executable's folder; an empty file or any read
            // error falls back to DefaultManifestUrl.
            var urlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.txt");
            if (File.Exists(urlPath))
            {
                var u = File.ReadAllText(urlPath).Trim();
                if (!string.IsNullOrEmpty(u))
                {
                    // 旧包里遗留的 COS 指向统一切到 API 入口。
                    if (u.IndexOf("myqcloud.com", StringComparison.OrdinalIgnoreCase) >= 0
                        || u.IndexOf("cos.ap-", StringComparison.OrdinalIgnoreCase) >= 0)
                        return DefaultManifestUrl;
                    return u;
                }
            }
        }
        catch { }
        return DefaultManifestUrl;
    }

    /// <summary>计算文件的 SHA256 哈希（小写十六进制）。</summary>
    private static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        var hash = sha.ComputeHash(fs);
        // Lowercase hex of the 32-byte digest, 64 characters; the download check compares it
        // case-insensitively anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string UpdateDir =>
        Path.Combine(Path.GetTempPath(), "SolraFen_Update");

    /// <summary>拉更新 manifest 并验签。返回 null 表示不可用（更新服务期已过/验签失败/清单未签名）—— 调用方自己决定怎么报。</summary>
    private async Task<UpdateManifest> FetchManifestAsync(bool silent = false)
    {
        // The machine code is appended only when it is known and the URL does not already carry
        // one: a URL without '?' gets "?machine_code=", one that already has a query gets
        // "&machine_code=".
        var url = ResolveManifestUrl();
        // 把机器指纹带给更新服务器，让它能按「本机码」判断订阅是否生效。
        if (!String.IsNullOrEmpty(_machineCode) && url.IndexOf("machine_code=", StringComparison.OrdinalIgnoreCase) < 0)
            url = url + (url.Contains("?") ? "&" : "?") + "machine_code=" + Uri.EscapeDataString(_machineCode);
        LogLine("  请求更新清单: " + url, "#00D4CC");

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Network errors and the 30-second timeout throw to the caller;
        // CheckAndDownloadUpdateAsync catches them and returns null.
        var manifestJson = await http.GetStringAsync(url);
        // 更新服务器返回带签名的 envelope：先看 update.allowed（更新服务期），再验签。
        using var envDoc = JsonDocument.Parse(manifestJson);
        var envRoot = envDoc.RootElement;
        // The expired-service branch fires only when update.allowed is the JSON literal false; a
        // missing or true value, or a missing update object, moves on to the signature check. It
        // runs before verification, so even an unsigned envelope can show this notice.
        if (envRoot.ValueKind == JsonValueKind.Object
            && envRoot.TryGetProperty("update", out var upd)
            && upd.ValueKind == JsonValueKind.Object && upd.TryGetProperty("allowed", out var allowedEl)
            && allowedEl.ValueKind == JsonValueKind.False)
        {
            var notice = upd.TryGetProperty("notice", out var ntEl) ? ntEl.GetString() : null;
            LogWarn("更新服务期已过，本次不提供新版本。" + (string.IsNullOrEmpty(notice) ? "" : " " + notice));
            LogWarn("（当前版本可继续使用；续费「更新服务」后即可获取新版本）");
            if (!silent)
                System.Windows.MessageBox.Show(
                    (string.IsNullOrEmpty(notice) ? "更新服务期已结束。" : notice) +
                    "\n\n当前版本可以继续使用，只是暂时不能更新到新版本。\n如需继续获取更新，请续费「更新服务」。",
                    "更新服务期已结束", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            return null;
        }
        if (envRoot.ValueKind == JsonValueKind.Object
            && envRoot.TryGetProperty("manifestText", out var mbEl) && envRoot.TryGetProperty("sig", out var sigEl))
        {
            // Only the signed text is deserialized after verification: manifestJson is replaced by
            // manifestText, so fields outside it in the envelope never reach UpdateManifest.
            var manifestText = mbEl.GetString();
            if (!VerifyManifestSignature(manifestText, sigEl.GetString(), out var sigMsg))
            {
                LogError("更新清单验签失败，已拒绝本次更新：" + sigMsg);
                LogError("（若确认是网络中间设备替换了响应，请勿继续；可换网络重试）");
                return null;
            }
            LogOk("更新清单验签通过（RSA-SHA256）");
            manifestJson = manifestText;
        }
        else if (AllowUnsignedUpdate())
        {
            LogWarn("未签名清单被放行 —— 仅因 SOLRAFEN_ALLOW_UNSIGNED_UPDATE=1（联调用，严禁分发给客户）");
        }
        else
        {
            // 服务器没返回签名清单。拒绝检查：正式服务器签的清单永远带 manifestText/sig。
            LogError("更新清单未签名，已拒绝本次更新（安全默认）。");
            LogError("若为本机联调，可设环境变量 SOLRAFEN_ALLOW_UNSIGNED_UPDATE=1，或让 UpdateServer.txt 指向 /api/v1/update/manifest。");
            return null;
        }

        // Deserialization is case-sensitive by default; a JSON null body yields null, which
        // callers treat as "unavailable".
        return JsonSerializer.Deserialize<UpdateManifest>(manifestJson);
    }

    /// <summary>仅开发调试：允许接受未签名的更新清单（绕过验签）。默认关闭 —— 客户端拒绝未签名清单是安全底线。</summary>
    private static bool AllowUnsignedUpdate()
    {
        try
        {
            var v = Environment.GetEnvironmentVariable("SOLRAFEN_ALLOW_UNSIGNED_UPDATE");
            // Any non-empty value other than "0" enables it, so "1", "true" and "yes" all count.
            return !String.IsNullOrEmpty(v) && v != "0";
        }
        catch { return false; }
    }

    /// <summary>用内置公钥验证清单签名：RSA-SHA256（PKCS#1 v1.5），签名为 base64。失败时 message 给出原因。</summary>
    private static bool VerifyManifestSignature(string manifestText, string sig, out string message)
    {
        try
        {
            using var rsa = RSA.Create();
            // The public key is loaded from an XML string; a malformed key, bad base64 in sig or a
            // null manifestText all throw and are reported through message as a false result.
            rsa.FromXmlString(EmbeddedUpdatePublicKeyXml);
            bool ok = rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(manifestText), Convert.FromBase64String(sig),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            message = ok ? "" : "签名与清单内容不符";
            return ok;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 检查更新：拉清单 → 与已部署版本比较 → 下载到 UpdateDir/&lt;版本&gt; 并逐个校验 SHA256 → 记为待部署
    /// （下次「开始部署」从该目录取文件）。返回 true 有新版本待部署，false 已是最新，null 不可用或失败。
    /// silent 时只写日志，不弹窗。
    /// </summary>
    private async Task<bool?> CheckAndDownloadUpdateAsync(bool silent)
    {
        try
        {
            // Returns null when the manifest is unavailable or rejected; FetchManifestAsync has
            // already logged the reason and, if not silent, shown any expiry dialog.
            var manifest = await FetchManifestAsync(silent);
            if (manifest == null) return null;
            var current = GetDeployedVersion();
            // Compared against the recorded deployed version, not the installer's own version, so
            // a deployed build that is behind the manifest still gets an update.
            if (!IsNewerVersion(manifest.Version, current))
            {
                LogGray($"  当前已是最新版本 v{current}");
                if (!silent)
                    MessageBox.Show($"当前已是最新版本（v{current}）。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            LogLine($"  发现新版本 v{manifest.Version}，正在下载...", "#00D4CC");
            var dir = Path.Combine(UpdateDir, manifest.Version);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // Files are downloaded one at a time into memory and then to disk; a null Files list
            // downloads nothing but still marks the version as pending.
            foreach (var f in manifest.Files ?? new List<UpdateFile>())
            {
                var path = Path.Combine(dir, f.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, await http.GetByteArrayAsync(f.Url));
                // On a hash mismatch the exception aborts the loop before _pendingUpdateDir is
                // set, so no partly verified folder is ever handed to deploy; files already
                // written stay on disk.
                if (!string.Equals(ComputeSha256(path), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{f.Name} 的 SHA256 校验不通过，已拒绝本次更新");
                LogOk("已下载: " + f.Name);
            }

            // Only after every file has passed its hash is the folder published as pending; the
            // next deploy takes its files from here.
            _pendingUpdateDir = dir;
            _pendingUpdateVersion = manifest.Version;
            UpdateStatus($"新版本 v{manifest.Version} 已下载，点「开始部署」安装");
            if (!silent)
                MessageBox.Show($"新版本 v{manifest.Version}（{manifest.ReleaseDate}）已下载：\n\n{manifest.Changelog}\n\n点「开始部署」即可安装。",
                    "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            LogError("检查更新失败: " + ex.Message);
            if (!silent)
                MessageBox.Show("检查更新失败：" + ex.Message, "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// A silent check on window load: failures and "already current" only reach the log, and the
    /// result is not used.
    /// </summary>
    private async void OnLoaded_AutoCheck(object sender, RoutedEventArgs e) => await CheckAndDownloadUpdateAsync(true);

    private async void btnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole check and download, so clicks cannot start
        // overlapping downloads into the same folder.
        btnCheckUpdate.IsEnabled = false;
        try { await CheckAndDownloadUpdateAsync(false); }
        finally { btnCheckUpdate.IsEnabled = true; }
    }

    /// <summary>
    /// 后台下载部署（--background-download）：同一时间只跑一个；有新版本则下载并静默部署到当前 PDPS 路径。
    /// 结束时退出进程：已部署或无新版本为 0，失败为 1。
    /// </summary>
    internal async void StartBackgroundDownloadAndDeploy()
    {
        // Starts at failure; it is changed only on the mutex, up-to-date and successful-deploy
        // paths, so a null check result or an exception exits with 1.
        int exitCode = 1;
        try
        {
            // The named mutex is created already owned; when it already existed, another instance
            // is running a background update and this one exits with 0. It is kept in a field so
            // it is still held while the update runs.
            _bgUpdateMutex = new System.Threading.Mutex(true, "SolraFen_Online_BackgroundUpdate", out bool createdNew);
            if (!createdNew)
            {
                // 已有实例在后台更新：本实例直接结束
                exitCode = 0;
                return;
            }
            // Computed here when not yet set, because FetchManifestAsync appends the machine code
            // only when it is non-empty.
            _machineCode ??= ComputeMachineCode();
            var ready = await CheckAndDownloadUpdateAsync(true);
            if (ready == true)
            {
                var filesDir = _pendingUpdateDir;
                var result = await Task.Run(() => DoDeploy(filesDir));
                // The version is recorded only on success; the finally block then shuts the
                // application down with exitCode on every path.
                if (result.Success) SetDeployedVersion(_pendingUpdateVersion!);
                exitCode = result.Success ? 0 : 1;
            }
            else if (ready == false)
                exitCode = 0;
        }
        catch (Exception ex) { LogError("后台更新失败: " + ex.Message); }
        finally { Application.Current.Shutdown(exitCode); }
    }
}
