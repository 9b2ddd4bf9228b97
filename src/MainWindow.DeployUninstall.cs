/*
 * Installs and removes a plugin for a host application found at the folder typed into txtPdpsPath.
 * DoDeploy runs in three logged stages: it checks the paths and source files, copies the DLL,
 * edition marker, legal files and registration XML, then merges the plugin's Ribbon Category
 * blocks into every RibbonConfiguration.xml under the per-user GeneralConfiguration folder.
 * DoUninstall deletes the same files and strips those Category blocks again. Both rely on
 * RemoveSolraFenCategories and IsPluginCategory so that a redeploy replaces old plugin categories
 * instead of duplicating them. UI controls and dialogs are reached through Dispatcher.Invoke, so
 * both methods can run off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace SolraFen;

/// <summary>
/// Deploy/uninstall logic of the main window.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Deploy — copies the plugin DLL and registration XML into the PDPS installation
    /// and merges the plugin layout into the RibbonConfiguration files. Returns success
    /// plus a reason key (pdps_running, path_missing, permission, file_in_use,
    /// layout_invalid, config_missing, layout_not_written); always logs details and
    /// writes the diag log.
    /// </summary>
    private (bool Success, string? FailedFile) DoDeploy(string filesDir)
    {
        // Collects each name in BackgroundPdpsProcesses that has at least one live process; the
        // Process handles are disposed at once because only the count matters, and lookup errors
        // are ignored so that a failed query counts as not running.
        var runningPdps = new List<string>();
        foreach (var name in BackgroundPdpsProcesses)
        {
            try
            {
                var procs = Process.GetProcessesByName(name);
                if (procs.Length > 0)
                {
                    runningPdps.Add(name);
                    foreach (var p in procs) { try { p.Dispose(); } catch { } }
                }
            }
            catch { }
        }

        // A running host may hold the plugin DLL open. In background mode the deploy aborts with
        // "pdps_running"; interactively the user decides, and a Yes only adds a warning before the
        // deploy goes on.
        if (runningPdps.Count > 0)
        {
            if (_backgroundMode)
            {
                LogError($"自动部署中止：PDPS 仍在运行（{string.Join(", ", runningPdps)}）。");
                return (false, "pdps_running");
            }
            // Stays null unless the dialog returns Yes, so closing the dialog any other way is
            // treated as a cancel, and (false, null) is returned; GetDeployErrorMessage maps that
            // null to the cancel message.
            bool? confirmed = null;
            Dispatcher.Invoke(() =>
            {
                var result = LocalizedMessageBox(
                    string.Format(GetLocalizedString("msg_pdps_running_deploy"), string.Join(", ", runningPdps)),
                    GetLocalizedString("msg_pdps_running_title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                confirmed = result == MessageBoxResult.Yes;
            });
            if (confirmed != true) { LogWarn("用户取消部署（PDPS 正在运行）。"); return (false, null); }
            LogWarn("警告：PDPS 正在运行，文件可能被占用导致部署失败！");
        }

        string? pdpsPath = "";
        // The text box belongs to the UI thread, so it is read through Dispatcher.Invoke; the
        // trailing backslash is trimmed so that Path.Combine and GetVersionFromPath see a plain
        // folder path.
        Dispatcher.Invoke(() => pdpsPath = txtPdpsPath.Text.Trim().TrimEnd('\\'));
        string version = GetVersionFromPath(pdpsPath);
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SolraFen_Deploy"));

        string baseDllName = PluginDllName;            // main DLL — fixed name
        string xmlName = "SolraFen.xml";            // registration XML
        // PDPS 2402 and 16.1 use their own builds of the main DLL.
        string deployDllName = baseDllName;
        // Only the source file name depends on the version: a version starting "2402" picks
        // SolraFen.KinematicsBuilder.2402.dll from filesDir, but it is still copied to destDllPath
        // under baseDllName, so the host always loads the same file name.
        if (version.StartsWith("2402")) deployDllName = "SolraFen.KinematicsBuilder.2402.dll";
        else if (version.StartsWith("16.1")) deployDllName = "SolraFen.KinematicsBuilder.1612.dll";

        // ResolveSource turns each file name into a path relative to filesDir; the existence of
        // the DLL and XML is checked in stage 1, while a missing layout file only makes
        // GetOrExtractLayout use the built-in layout.
        string dllSource = ResolveSource(deployDllName, filesDir);
        string xmlSource = ResolveSource(xmlName, filesDir);
        string pdLayoutPath = ResolveSource("PD_RibbonConfiguration.xml", filesDir);
        string psLayoutPath = ResolveSource("PS_RibbonConfiguration.xml", filesDir);

        string destDir = Path.Combine(pdpsPath ?? "", "DotNetCommands", "test");
        string extAppDir = Path.Combine(pdpsPath ?? "", "DotNetExternalApplications");
        // Ribbon layouts live under the per-user LocalApplicationData folder, not under the
        // install path, so deploy and uninstall both search every subfolder there.
        string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "Tecnomatix\\GeneralConfiguration");
        string destDllPath = Path.Combine(destDir, baseDllName);
        string destXmlPath = Path.Combine(extAppDir, xmlName);

        string diagLogPath = Path.Combine(Path.GetTempPath(), "SolraFen_Deploy_Log.txt");
        // Appends to a fixed file in the temp folder for diagnostics; write errors are swallowed
        // so logging can never abort the deploy.
        void diag_log(string msg)
        {
            try { File.AppendAllText(diagLogPath, msg + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
        diag_log($"===== 部署开始 =====");
        diag_log($"PDPS路径: {pdpsPath}");
        LogInfo("════════════════════════════════════════════");
        LogLine("  PDPS 插件部署工具  v1.3.3", "#1ABC9C");
        LogGray($"  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        LogInfo("════════════════════════════════════════════");
        LogInfo("");

        UpdateStatus("检查文件中...", Colors.DarkOrange);
        LogLine("[1/3] 检查路径和源文件...", "#1ABC9C");

        // Each failed check adds its own line, so the log lists every missing item at once rather
        // than only the first.
        if (!Directory.Exists(pdpsPath) || !File.Exists(dllSource) || !File.Exists(xmlSource))
        {
            var missing = new List<string>();
            if (!Directory.Exists(pdpsPath)) missing.Add($"• PDPS 路径不存在: {pdpsPath}");
            if (!File.Exists(dllSource)) missing.Add($"• 插件 DLL 提取失败，文件不存在: {dllSource}");
            if (!File.Exists(xmlSource)) missing.Add($"• 注册 XML 提取失败，文件不存在: {xmlSource}");
            string errInfo = "路径/文件检查未通过：\n" + string.Join("\n", missing);
            LogError(errInfo);
            return (false, "path_missing");
        }

        // ---- 权限检查 ----
        try
        {
            // Write probe: creating and deleting a small file shows whether destDir is writable
            // before anything is overwritten. Both an access error and any other error are
            // reported as "permission".
            Directory.CreateDirectory(destDir);
            string testFile = Path.Combine(destDir, ".solrafen_write_test");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
        }
        catch (UnauthorizedAccessException uae)
        {
            string errInfo = $"目标目录无写入权限:\n  {destDir}\n  异常: {uae.Message}";
            LogError(errInfo);
            return (false, "permission");
        }
        catch (Exception testEx)
        {
            string errInfo = $"目标目录写入测试失败:\n  {destDir}\n  异常: {testEx.GetType().Name}: {testEx.Message}";
            LogError(errInfo);
            return (false, "permission");
        }

        // Clean stale files from previous versions
        if (File.Exists(destDllPath)) try { File.Delete(destDllPath); LogGray("  已清理旧版 DLL（准备覆盖安装）"); }
            catch (UnauthorizedAccessException)
            {
                // Old DLL and XML are deleted before copying. Only UnauthorizedAccessException is
                // handled here; IsFileLocked then tells a file held open ("file_in_use") from one
                // the current user may not delete ("permission"). Any other exception leaves the
                // method.
                bool locked = IsFileLocked(destDllPath);
                string errInfo = "无法覆盖已有插件 DLL：\n  " + destDllPath + "\n" + (locked ? "该文件正被其它进程占用（通常是 PDPS 仍在运行）。请完全关闭 PDPS 后重试。" : "该文件由之前以管理员身份部署时创建，当前用户无权删除/覆盖（请以管理员身份运行本程序）。"); LogError(errInfo);
                return (false, locked ? "file_in_use" : "permission");
            }
        // Same deletion rule as for the DLL, applied to the registration XML in
        // DotNetExternalApplications.
        if (File.Exists(destXmlPath)) try { File.Delete(destXmlPath); }
            catch (UnauthorizedAccessException)
            {
                bool locked = IsFileLocked(destXmlPath);
                string errInfo = "无法覆盖已有注册 XML：\n  " + destXmlPath + "\n" + (locked ? "该文件正被其它进程占用（通常是 PDPS 仍在运行）。请完全关闭 PDPS 后重试。" : "该文件由之前以管理员身份部署时创建，当前用户无权删除/覆盖（请以管理员身份运行本程序）。"); LogError(errInfo);
                return (false, locked ? "file_in_use" : "permission");
            }

        UpdateStatus("复制文件中...", Colors.DarkOrange);
        LogLine("[2/3] 复制文件...", "#1ABC9C");

        try
        {
            Directory.CreateDirectory(destDir);
            // Overwrite is allowed because the old file was deleted above. An access error is
            // classified by IsFileLocked; any other copy error is reported as "file_in_use".
            File.Copy(dllSource, destDllPath, true);
        }
        catch (UnauthorizedAccessException uae)
        {
            string errInfo = $"复制插件 DLL 失败（权限不足）:\n  源: {dllSource}\n  目标: {destDllPath}\n  异常: {uae.Message}";
            LogError(errInfo);
            return (false, IsFileLocked(destDllPath) ? "file_in_use" : "permission");
        }
        catch (Exception copyEx)
        {
            string errInfo = $"复制插件 DLL 失败:\n  源: {dllSource}\n  目标: {destDllPath}\n  异常: {copyEx.GetType().Name}: {copyEx.Message}";
            LogError(errInfo);
            return (false, "file_in_use");
        }

        // Companion files go next to the DLL. A failed edition-marker write is only logged, so a
        // deploy can succeed without that file.
        DeployPluginWebView2(destDir, filesDir);
        try { File.WriteAllText(Path.Combine(destDir, "SolraFen.edition"), EditionName); LogGray("  + SolraFen.edition (online)"); }
        catch (Exception edEx) { LogGray("  skip edition marker: " + edEx.Message); }
        DeployLegalFiles(destDir);
        var deployDests = new List<string>();
        string aliasDir = Path.Combine(pdpsPath ?? "", "DotNetCommands", "SolraFen.KinematicsBuilder");
        // Mirror folders get the same DLL, edition marker, legal files and WebView2 files, but
        // only if they already exist; the alias folder is skipped when it is the same folder as
        // destDir under a case-insensitive compare.
        if (Directory.Exists(aliasDir) && !string.Equals(aliasDir, destDir, StringComparison.OrdinalIgnoreCase)) deployDests.Add(aliasDir);
        // Per-user plugin folder keyed by the version string; for a version "2402" the folder name
        // ends in "_2402".
        string altRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Siemens", "Tecnomatix_" + version, "Plugins");
        if (Directory.Exists(altRoot)) deployDests.Add(altRoot);
        // A failure in one mirror folder is logged and skipped; it never fails the deploy.
        foreach (string dd in deployDests)
            try { File.Copy(dllSource, Path.Combine(dd, baseDllName), true); File.WriteAllText(Path.Combine(dd, "SolraFen.edition"), EditionName); DeployLegalFiles(dd); DeployPluginWebView2(dd, filesDir); LogGray("  + 同步到: " + dd); }
            catch (Exception e) { LogGray("  skip " + dd + ": " + e.Message); }

        try
        {
            Directory.CreateDirectory(extAppDir);
            // The registration XML is copied after the DLL, so if this copy fails the new DLL and
            // mirrors are already in place; errors are classified the same way as for the DLL
            // copy.
            File.Copy(xmlSource, destXmlPath, true);
        }
        catch (UnauthorizedAccessException uae)
        {
            string errInfo = $"复制注册 XML 失败（权限不足）:\n  源: {xmlSource}\n  目标: {destXmlPath}\n  异常: {uae.Message}";
            LogError(errInfo);
            return (false, IsFileLocked(destXmlPath) ? "file_in_use" : "permission");
        }
        catch (Exception copyEx)
        {
            string errInfo = $"复制注册 XML 失败:\n  源: {xmlSource}\n  目标: {destXmlPath}\n  异常: {copyEx.GetType().Name}: {copyEx.Message}";
            LogError(errInfo);
            return (false, "file_in_use");
        }

        UpdateStatus("合并布局中...", Colors.DarkOrange);
        LogLine("[3/3] 合并布局 (PD/PS 独立)...", "#1ABC9C");

        // GetOrExtractLayout falls back to the built-in layout, so each value here is normally
        // non-empty; the previews only replace newlines and tabs to keep the log on one line.
        string? pdLayout = GetOrExtractLayout(pdLayoutPath);
        string? psLayout = GetOrExtractLayout(psLayoutPath);
        LogGray($"  PD={pdLayout?.Length ?? 0}字节 PS={psLayout?.Length ?? 0}字节");
        if (pdLayout != null) LogGray($"    PD前50字: {pdLayout.Substring(0, Math.Min(50, pdLayout.Length)).Replace("\n", "\\n").Replace("\t", "\\t")}");
        if (psLayout != null) LogGray($"    PS前50字: {psLayout.Substring(0, Math.Min(50, psLayout.Length)).Replace("\n", "\\n").Replace("\t", "\\t")}");

        diag_log($"pdLayout长度={pdLayout?.Length ?? 0}, psLayout长度={psLayout?.Length ?? 0}");
        if (pdLayout != null) diag_log($"pdLayout前80字: {pdLayout.Substring(0, Math.Min(80, pdLayout.Length))}");
        if (psLayout != null) diag_log($"psLayout前80字: {psLayout.Substring(0, Math.Min(80, psLayout.Length))}");

        // Deploy only stops when both layouts are empty; if just one is empty, configurations of
        // that kind get no inserted content later.
        if (string.IsNullOrEmpty(pdLayout) && string.IsNullOrEmpty(psLayout))
        {
            string errInfo = $"无法获取 Ribbon 布局:\n  PD 布局源 ({pdLayoutPath}): {(File.Exists(pdLayoutPath) ? "文件存在但无有效内容" : "文件不存在")}\n  PS 布局源 ({psLayoutPath}): {(File.Exists(psLayoutPath) ? "文件存在但无有效内容" : "文件不存在")}";
            LogWarn(errInfo);
            return (false, "layout_invalid");
        }

        // ── 合并布局（PD/PS 各用独立的文件） ──
        if (!Directory.Exists(configDir))
        {
            // The folder only exists after the host has run once, so a missing folder is reported
            // as "config_missing" before any file is searched.
            var errInfo = $"GeneralConfiguration 目录不存在:\n  {configDir}\n  请确认 PDPS 已至少运行过一次。";
            LogWarn(errInfo);
            return (false, "config_missing");
        }
        // Every product or version folder below configDir has its own RibbonConfiguration.xml, and
        // each one is merged separately.
        var ribbonFiles = Directory.GetFiles(configDir, "RibbonConfiguration.xml", SearchOption.AllDirectories);
        LogGray($"  找到 {ribbonFiles.Length} 个 RibbonConfiguration.xml");

        if (ribbonFiles.Length == 0)
        {
            var errInfo = $"未找到任何 RibbonConfiguration.xml:\n  搜索路径: {configDir}\n  请确认 PDPS 已至少运行过一次。";
            LogWarn(errInfo);
            return (false, "config_missing");
        }

        // UTF8Encoding(true) writes a byte-order mark on output. The four counters sort each file
        // into exactly one result: written, already current, placeholder, or not written.
        var utf8Bom = new UTF8Encoding(true);
        int patched = 0, already = 0, placeholder = 0, notWritten = 0;
        foreach (var f in ribbonFiles)
        {
            string? product = Path.GetFileName(Path.GetDirectoryName(f));
            UpdateStatus("合并布局: " + product, Colors.DarkOrange);
            try
            {
                // hadToolkit is measured before old categories are stripped, so it records whether
                // the file held plugin content when it was read.
                string xml = File.ReadAllText(f, utf8Bom);
                int oldLength = xml.Length;
                bool hadToolkit = xml.IndexOf("SolraFen.KinematicsBuilder", StringComparison.Ordinal) >= 0;
                // 占位符检测：PDPS 从未启动过时，布局文件没有 </Categories>，
                // 无法合并插件布局，记为失败而不是报告成功。
                if (!xml.Contains("</Categories>"))
                {
                    // A file without </Categories> has nowhere to insert, so it is counted as a
                    // placeholder and left unchanged.
                    placeholder++;
                    LogError($"  {product}: 布局文件为占位符（{oldLength} 字节）—— 该版本 PDPS 从未启动过，无法写入插件布局");
                    diag_log($"  ✗ {product}: placeholder XML ({oldLength} bytes), no </Categories> — 记为失败");
                    continue;
                }

                // 先清除旧版 SolraFen Category
                int removed;
                // Old plugin categories are stripped first, so inserting the new layout replaces
                // them instead of adding a second copy.
                xml = RemoveSolraFenCategories(xml, out removed);
                if (removed > 0) LogGray($"    清除 {removed} 个旧版 Category");

                // 收集所有 <!-- ConfigurationName: Process Designer ... --> 注释及其位置
                var configComments = new SortedDictionary<int, string>(); // position -> comment
                // Maps the position of each "<Configuration" tag to the comment that directly
                // precedes it, with only whitespace between. An unterminated "<!--" ends the scan.
                int start = 0;
                while ((start = xml.IndexOf("<!--", start, StringComparison.Ordinal)) >= 0)
                {
                    int end = xml.IndexOf("-->", start, StringComparison.Ordinal);
                    if (end < 0) break;
                    end += 3;
                    int nextConfig = end;
                    while (nextConfig < xml.Length && char.IsWhiteSpace(xml[nextConfig])) nextConfig++;
                    if (nextConfig < xml.Length && xml.IndexOf("<Configuration", nextConfig, StringComparison.Ordinal) == nextConfig)
                        configComments[nextConfig] = xml.Substring(start, end - start);
                    start = end;
                }

                var sb = new StringBuilder();
                int lastPos = 0;
                int pdCount = 0, psCount = 0, unknown = 0;
                // Configuration comments are used when at least one exists; otherwise each
                // configuration is classified by its ID attribute.
                bool useComments = configComments.Count > 0;

                foreach (Match m in Regex.Matches(xml, @"</Categories>"))
                {
                    // The configuration that owns this </Categories> is the nearest
                    // "<Configuration" before it. Without one, isPD stays false and the PS layout
                    // is used.
                    int configStart = xml.LastIndexOf("<Configuration", m.Index);
                    bool isPD = false;
                    if (configStart >= 0)
                    {
                        if (useComments)
                        {
                            string comment = "";
                            // Keys are sorted, so the last key not past configStart wins. With
                            // comments at 100 ("Process Designer ...") and 900 (any other text)
                            // and configStart 950, the comment at 900 is chosen and the block is
                            // PS.
                            foreach (var kvp in configComments)
                            {
                                if (kvp.Key <= configStart) comment = kvp.Value;
                                else break;
                            }
                            isPD = comment.Contains("Process Designer");
                        }
                        else
                        {
                            // 无注释时用 ID 属性兜底。
                            int idPos = xml.IndexOf("ID=\"", configStart, StringComparison.Ordinal);
                            // Reads the first ID="..." after the tag start; a value containing
                            // "designer" in any case, such as "ProcessDesigner", marks PD, and any
                            // other value, or none, marks PS.
                            int idEnd = idPos >= 0 ? xml.IndexOf('"', idPos + 4) : -1;
                            string cfgId = idPos >= 0 && idEnd > idPos ? xml.Substring(idPos + 4, idEnd - idPos - 4) : "";
                            isPD = cfgId.IndexOf("designer", StringComparison.OrdinalIgnoreCase) >= 0 || cfgId.IndexOf("processdesigner", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (!isPD) diag_log($"  {product}: no comment, cfgId={cfgId} → PS");
                        }
                    }
                    string? src = isPD ? pdLayout : psLayout;
                    if (isPD) pdCount++; else psCount++;

                    // Copies the text from the end of the previous slice up to, but not including,
                    // this </Categories>; the tag itself is copied by the next slice because
                    // lastPos is set to m.Index.
                    sb.Append(xml, lastPos, m.Index - lastPos);

                    // 取出 </Categories> 所在行的缩进，用来缩进插入内容（纯装饰，不影响解析）
                    int lineStart = xml.LastIndexOf('\n', m.Index - 1);
                    // If the line holding the closing tag is "\t\t</Categories>", categoriesIndent
                    // becomes "\t\t"; it is re-added after the inserted block so the closing tag
                    // keeps its indentation.
                    string categoriesIndent = "";
                    if (lineStart >= 0)
                        for (int i = lineStart + 1; i < m.Index && (xml[i] == '\t' || xml[i] == ' '); i++)
                            categoriesIndent += xml[i];

                    // An empty layout for this kind means nothing is inserted and the
                    // configuration keeps only what survived stripping.
                    if (!string.IsNullOrEmpty(src))
                    {
                        if (lineStart < 0)
                        {
                            // 已有布局是单行：插入内容也压成单行。
                            string minified = Regex.Replace(src, @"\s+", " ");
                            // No newline before the tag means the file is on one line, so every
                            // whitespace run in the layout becomes one space; "<A>\n\t<B/>"
                            // becomes "<A> <B/>". The preview is logged only for the first match.
                            sb.Append(minified);
                            if (pdCount + psCount <= 1) LogGray("    minified模式: " + minified.Substring(0, Math.Min(60, minified.Length)) + "...");
                        }
                        else
                        {
                            // 有换行：和已有布局一致的缩进写法。
                            string normalized = NormalizeIndent(src, categoriesIndent);
                            if (pdCount + psCount <= 1) LogGray("    normalized前60: " + normalized.Substring(0, Math.Min(60, normalized.Length)).Replace("\n", "\\n").Replace("\t", "\\t"));
                            // Result shape: the existing indent, a newline, the re-indented
                            // layout, a newline, then categoriesIndent directly before
                            // </Categories>.
                            sb.Append('\n');
                            sb.Append(normalized);
                            sb.Append('\n');
                            sb.Append(categoriesIndent);
                        }
                    }
                    lastPos = m.Index;
                }
                // The tail after the last </Categories>, closing tag included, finishes the
                // rebuilt text.
                sb.Append(xml, lastPos, xml.Length - lastPos);

                string result = sb.ToString();
                diag_log($"文件: {product}, oldLength={oldLength}, resultLength={result.Length}, pdCount={pdCount}, psCount={psCount}");

                // xml here is already stripped, so equal text means nothing was inserted.
                // hadToolkit then decides whether the file counts as current or as not written;
                // either way the file on disk is left unchanged.
                if (result == xml)
                {
                    // 没有任何字符被改动：区分布局已是最新（hadToolkit）与内容根本没写入。
                    if (hadToolkit)
                    {
                        already++;
                        LogGray("    布局已是本次要部署的内容，无需改动 (" + product + ")");
                        diag_log($"  = {product}: 布局已是最新（{result.Length}字节）");
                    }
                    else
                    {
                        notWritten++;
                        LogError($"    ✗ {product}: 布局未写入（内容无变化，可能 NormalizeIndent 返回空或 pdLayout/psLayout 为空）");
                        diag_log($"  ✗ 布局未写入！result == xml == {result.Length}字节");
                    }
                }
                else
                {
                    int diff = result.Length - oldLength;
                    // Two guards run before writing: the merged text must contain the plugin
                    // namespace, and it must parse as XML. A failing file is counted and skipped,
                    // and the file on disk stays as it was.
                    if (result.IndexOf("SolraFen.KinematicsBuilder", StringComparison.Ordinal) < 0)
                    {
                        notWritten++;
                        LogError($"    ✗ {product}: 合并结果里没有插件分类 → 未写入（避免删掉原有分类）");
                        diag_log($"  ✗ {product}: merged text without SolraFen.KinematicsBuilder — NOT written");
                        continue;
                    }
                    try { new System.Xml.XmlDocument().LoadXml(result); }
                    catch (Exception ex)
                    {
                        notWritten++;
                        LogError($"    ✗ {product}: 合并结果不是合法 XML → 未写入: {ex.Message}");
                        diag_log($"  ✗ {product}: merged XML invalid — NOT written: {ex.Message}");
                        continue;
                    }
                    diag_log($"  ✓ 写入文件, 差异={diff}字节");
                    // Written with a byte-order mark. The "+0;-#" format shows a growth of 120 as
                    // "+120", a shrink of 35 as "-35", and zero as "+0".
                    File.WriteAllText(f, result, utf8Bom);
                    patched++;
                    LogOk($"已更新: {product} (PD×{pdCount} PS×{psCount}, {diff:+0;-#}字节)");
                }
            }
            catch (Exception ex)
            {
                // A read or write error in one file is counted as not written, and the loop moves
                // on to the next file.
                notWritten++;
                LogError($"{product}: {ex.GetType().Name}: {ex.Message}");
                diag_log($"  ✗ 异常: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        LogInfo("");
        LogOk($"布局汇总: 写入 {patched} / 已是最新 {already} / 占位符 {placeholder} / 未写入 {notWritten}");
        // One placeholder or unwritten file fails the whole deploy with "layout_not_written", even
        // when other files were written.
        if (placeholder > 0 || notWritten > 0)
        {
            // 布局文件仍是占位符或合并后不含插件分类：工具栏上不会出现插件入口。
            string hint = "插件布局未能写入 PDPS 配置 —— 工具栏上不会出现插件入口：\n" +
                (placeholder > 0 ? $"  • {placeholder} 个布局文件仍是占位符（该版本 PDPS 从未启动过）\n" : "") +
                (notWritten > 0 ? $"  • {notWritten} 个布局文件写入后不含插件分类\n" : "") +
                "  处理：先启动一次 PDPS（让它生成正式布局文件），再重新运行本程序部署。";
            LogError(hint);
            diag_log($"✗ {hint.Replace("\r", "").Replace("\n", " | ")}");
            LogInfo("");
            return (false, "layout_not_written");
        }

        LogInfo("");
        LogLine("  部署完成！请重启 PDPS 使插件生效。", "#27AE60");
        diag_log("===== 部署完成 =====");
        // The success dialog appears only in interactive mode; background callers see just the
        // returned (true, null).
        if (!_backgroundMode)
            Dispatcher.Invoke(() => System.Windows.MessageBox.Show("部署成功", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Information));
        return (true, null);
    }

    /// <summary>界面提示文本（中文）；未知的键原样返回。</summary>
    private static string GetLocalizedString(string key) => key switch
    {
        "msg_pdps_running_deploy" => "检测到 PDPS 正在运行（{0}）。\n\n运行中的 PDPS 可能占用插件文件，导致部署失败。\n建议先完全关闭 PDPS。\n\n仍要继续部署吗？",
        "msg_pdps_running_title" => "PDPS 正在运行",
        _ => key,
    };

    /// <summary>以主窗口为所有者弹出提示框，返回用户的选择。</summary>
    private MessageBoxResult LocalizedMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        => MessageBox.Show(this, text, caption, buttons, icon);

    /// <summary>DoDeploy 返回的失败原因 → 给用户看的一句话；null 表示用户在「PDPS 正在运行」提示中取消。</summary>
    private static string GetDeployErrorMessage(string? reason) => reason switch
    {
        null => "已取消部署（PDPS 正在运行）。",
        "pdps_running" => "PDPS 正在运行，请完全关闭 PDPS 后重试。",
        "path_missing" => "PDPS 路径不存在或插件文件提取失败，请确认所选的 eMPower 文件夹。",
        "permission" => "目标目录无写入权限，请右键以管理员身份运行本程序后重试。",
        "file_in_use" => "插件文件正被其它进程占用（通常是 PDPS 仍在运行），请完全关闭 PDPS 后重试。",
        "layout_invalid" => "无法获取插件的 Ribbon 布局。",
        "config_missing" => "未找到 PDPS 布局配置（GeneralConfiguration），请先启动一次 PDPS 后重试。",
        "layout_not_written" => "插件布局未能写入 PDPS 配置，请先启动一次 PDPS 后重新部署。",
        _ => "未知错误（" + reason + "）。",
    };

    /// <summary>
    /// Removes the main DLL, edition marker and registration XML, clears the mirror folders, then
    /// strips plugin Category blocks from every RibbonConfiguration.xml under GeneralConfiguration.
    /// It returns "permission" if deleting the main DLL or XML failed with
    /// UnauthorizedAccessException, and null otherwise, including when other deletes or layout
    /// edits failed and were only logged.
    /// </summary>
    private string? DoUninstall()
    {
        bool hadPermission = false;
        string pdpsPath = "";
        // Builds the same paths as DoDeploy from the trimmed text box value, so files go where a
        // deploy put them.
        Dispatcher.Invoke(() => pdpsPath = txtPdpsPath.Text.Trim().TrimEnd('\\'));

        string version = GetVersionFromPath(pdpsPath);
        string destDir = Path.Combine(pdpsPath, "DotNetCommands", "test");
        string extAppDir = Path.Combine(pdpsPath, "DotNetExternalApplications");
        string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "Tecnomatix\\GeneralConfiguration");
        string destDllPath = Path.Combine(destDir, PluginDllName);
        string destXmlPath = Path.Combine(extAppDir, "SolraFen.xml");
        string destEditionPath = Path.Combine(destDir, "SolraFen.edition");

        LogInfo("════════════════════════════════════════════");
        LogLine("  PDPS 插件卸载工具", "#E74C3C");
        LogGray($"  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        LogInfo("════════════════════════════════════════════");
        LogInfo("");

        LogLine("[1/3] 删除 DLL...", "#E74C3C");
        // A missing DLL is only logged. An access error sets hadPermission, which ends as the
        // "permission" result; any other error is logged and uninstall continues.
        if (File.Exists(destDllPath))
        {
            try { File.Delete(destDllPath); LogOk("已删除 SolraFen.KinematicsBuilder.dll"); }
            catch (UnauthorizedAccessException uae) { LogError("删除 DLL 失败（权限不足）:\n  " + destDllPath + "\n  " + uae.Message); hadPermission = true; }
            catch (Exception delEx) { LogError("删除 DLL 失败:\n  " + destDllPath + "\n  " + delEx.Message); }
        }
        else LogGray("DLL 不存在，跳过");

        // 卸载时一并删除版本标记
        try { if (File.Exists(destEditionPath)) { File.Delete(destEditionPath); LogOk("已删除 SolraFen.edition"); } }
        catch (Exception eiex) { LogGray("版本标记删除失败: " + eiex.Message); }
        // 同步清理别名/frame 插件文件夹中的标记与 DLL (部署已同步过去, 否则残留)
        var undDirs = new List<string>();
        // The mirror folders match the ones DoDeploy copies to: the alias folder when it is not
        // destDir, and the per-user plugin folder for this version.
        string aliasU = Path.Combine(pdpsPath, "DotNetCommands", "SolraFen.KinematicsBuilder");
        if (Directory.Exists(aliasU) && !string.Equals(aliasU, destDir, StringComparison.OrdinalIgnoreCase)) undDirs.Add(aliasU);
        string altRootU = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Siemens", "Tecnomatix_" + version, "Plugins");
        if (Directory.Exists(altRootU)) undDirs.Add(altRootU);
        // In each mirror the edition marker and DLL are deleted if present. Any error skips the
        // rest of that folder and never affects the return value.
        foreach (string dd in undDirs)
            try { string m = Path.Combine(dd, "SolraFen.edition"); if (File.Exists(m)) File.Delete(m); string q = Path.Combine(dd, PluginDllName); if (File.Exists(q)) { File.Delete(q); LogOk("已删除: " + dd); } }
            catch (Exception e) { LogGray("清理失败 " + dd + ": " + e.Message); }

        LogLine("[2/3] 删除 SolraFen.xml...", "#E74C3C");
        if (File.Exists(destXmlPath))
        {
            try { File.Delete(destXmlPath); LogOk("已删除 SolraFen.xml"); }
            catch (UnauthorizedAccessException uae) { LogError("删除 XML 失败（权限不足）:\n  " + destXmlPath + "\n  " + uae.Message); hadPermission = true; }
            catch (Exception delEx) { LogError("删除 XML 失败:\n  " + destXmlPath + "\n  " + delEx.Message); }
        }
        else LogGray("SolraFen.xml 不存在，跳过");

        LogLine("[3/3] 清理 Ribbon 布局...", "#E74C3C");
        // With no layout folder or no layout files there is nothing to strip, so the result
        // depends only on the earlier file deletes.
        if (!Directory.Exists(configDir))
        {
            LogWarn("GeneralConfiguration 目录不存在");
            return hadPermission ? "permission" : null;
        }

        var ribbonFiles = Directory.GetFiles(configDir, "RibbonConfiguration.xml", SearchOption.AllDirectories);
        if (ribbonFiles.Length == 0) { LogWarn("未找到 RibbonConfiguration.xml"); return hadPermission ? "permission" : null; }

        var utf8Bom = new UTF8Encoding(true);
        // A file is rewritten only when RemoveSolraFenCategories removed at least one block, so
        // files without plugin content are never touched.
        foreach (var f in ribbonFiles)
        {
            LogGray("  -> " + Path.GetFileName(Path.GetDirectoryName(f)));
            try
            {
                string xml = File.ReadAllText(f, utf8Bom);
                int removed;
                xml = RemoveSolraFenCategories(xml, out removed);
                if (removed > 0)
                {
                    File.WriteAllText(f, xml, utf8Bom);
                    LogOk($"已清理: {Path.GetFileName(Path.GetDirectoryName(f))} ({removed} 个 Category)");
                }
                else
                    LogGray("    无 SolraFen 布局: " + Path.GetFileName(Path.GetDirectoryName(f)));
            }
            catch (Exception ex) { LogError("清理布局失败: " + Path.GetFileName(Path.GetDirectoryName(f)) + " — " + ex.Message); }
        }

        LogInfo("");
        if (hadPermission)
        {
            LogWarn("  卸载部分完成，部分文件因权限不足无法删除（见上方错误）。");
            LogWarn("  请右键以管理员身份运行本程序后重新卸载。");
        }
        else
        {
            LogLine("  卸载完成！请重启 PDPS 使更改生效。", "#E74C3C");
            Dispatcher.Invoke(() => System.Windows.MessageBox.Show("卸载完成", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Information));
        }
        // The completion dialog above appears only when no access error occurred; that same flag
        // decides the returned value.
        return hadPermission ? "permission" : null;
    }

    /// <summary>Extract an XML attribute value from an element string.</summary>
    private static string? GetAttr(string element, string attrName)
    {
        // Finds name=" and returns the text up to the next quote. For element <Button Name="Run"/>
        // and attrName "Name", the value starts 6 characters after the match and "Run" is
        // returned.
        int nameStart = element.IndexOf(attrName + "=\"", StringComparison.Ordinal);
        if (nameStart < 0) return null;
        // The 2 covers the equals sign and the opening quote that follow the name.
        int valueStart = nameStart + attrName.Length + 2; // skip name + ="
        int valueEnd = element.IndexOf('"', valueStart);
        // Returns null for an empty value such as Name="", where the closing quote sits at
        // valueStart, and also when no closing quote exists.
        if (valueEnd <= valueStart) return null;
        return element.Substring(valueStart, valueEnd - valueStart);
    }

    /// <summary>
    /// 从 Ribbon 布局 XML 里移除所有 SolraFen 相关的 Category 元素。
    /// 用 <c>&lt;Category&gt;</c>…<c>&lt;/Category&gt;</c> 配对扫描，只在确认块内含
    /// 部署时写入的程序集前缀（IsPluginCategory）时才删，不会误删他人分类。
    /// </summary>
    private static string RemoveSolraFenCategories(string xml, out int removedCount)
    {
        removedCount = 0;
        int start = 0;
        // Each block runs from "<Category" to the first "</Category>" after it. Blocks without a
        // plugin prefix are kept and the scan resumes after them; a removed block leaves start
        // where it was, so the text that moved up is scanned next.
        while ((start = xml.IndexOf("<Category", start, StringComparison.Ordinal)) >= 0)
        {
            int end = xml.IndexOf("</Category>", start, StringComparison.Ordinal);
            if (end < 0) break;
            end += "</Category>".Length;
            string block = xml.Substring(start, end - start);
            if (IsPluginCategory(block))
            {
                // The count is returned through removedCount and decides whether callers log a
                // cleanup or rewrite the file.
                xml = xml.Remove(start, block.Length);
                removedCount++;
                // 删除 Category 前面多余的换行缩进（避免留下空行）
                if (start > 0 && xml[start - 1] == '\n')
                {
                    // If the removed block began right after a newline and the line before that
                    // newline is only whitespace, that line is removed too and scanning resumes at
                    // its start, so no blank line is left behind.
                    int prev = xml.LastIndexOf('\n', start - 2);
                    if (prev >= 0 && string.IsNullOrWhiteSpace(xml.Substring(prev + 1, start - prev - 1)))
                    {
                        xml = xml.Remove(prev + 1, start - prev - 1);
                        start = prev + 1;
                    }
                }
            }
            else
                start = end;
        }
        return xml;
    }

    /// <summary>部署写入、重新部署和卸载时清除的插件分类：块内含这三个程序集前缀之一。</summary>
    private static bool IsPluginCategory(string block) =>
        block.Contains("SolraFen.") || block.Contains("PdpsLayoutRecorder.") || block.Contains("rrtRobot.");

    /// <summary>
    /// 从布局源文件提取插件相关的 Category 块；取不到时使用内置默认布局。
    /// </summary>
    private string GetOrExtractLayout(string ribbonSourcePath)
    {
        // Builds the layout only from plugin Category blocks in the source file. A missing file, a
        // read error, or a file with no plugin block all end at the built-in layout below, so this
        // method always returns the layout text.
        if (File.Exists(ribbonSourcePath))
        {
            try
            {
                string allText = File.ReadAllText(ribbonSourcePath, Encoding.UTF8);
                // 提取缩进 + 完整 Category 块，只保留插件相关的块
                var sb = new StringBuilder();
                int idx = 0;
                while ((idx = allText.IndexOf("<Category", idx, StringComparison.Ordinal)) >= 0)
                {
                    // Each block is taken from the start of its line, so its leading indentation
                    // is kept; blocks are appended in file order with no separator.
                    int lineStart = allText.LastIndexOf('\n', idx);
                    if (lineStart < 0) lineStart = 0; else lineStart++;
                    int end = allText.IndexOf("</Category>", idx, StringComparison.Ordinal);
                    if (end < 0) break;
                    end += "</Category>".Length;
                    // IsPluginCategory uses the same three prefixes that RemoveSolraFenCategories
                    // strips, so every category inserted here is removed again by a redeploy or
                    // uninstall.
                    string block = allText.Substring(lineStart, end - lineStart);
                    if (IsPluginCategory(block))
                        sb.Append(block);
                    idx = end;
                }
                string layoutInner = sb.ToString();
                if (!string.IsNullOrEmpty(layoutInner))
                {
                    LogOk($"从源文件提取到 SolraFen 布局（{layoutInner.Length} 字符）");
                    return layoutInner;
                }
            }
            catch (Exception ex)
            {
                LogGray($"      读取布局文件异常: {ex.GetType().Name}: {ex.Message}");
            }
        }
        else
        {
            LogGray($"      布局源文件不存在: {ribbonSourcePath}");
        }

        // The built-in layout is the fallback whenever extraction yields nothing.
        LogGray("      使用内置默认布局。");
        return GetFallbackLayoutXml();
    }

    /// <summary>提取某个 ConfigurationName ID 对应的完整 <c>&lt;Configuration ...&gt;</c>…<c>&lt;/Configuration&gt;</c> 块。</summary>
    private static string? ExtractConfigBlock(string xml, string configId)
    {
        // Looks for the exact text ID="configId", so the ID must match including case and must use
        // double quotes.
        string marker = "ID=\"" + configId + "\"";
        int idx = xml.IndexOf(marker);
        if (idx < 0) return null;
        // The block begins at the nearest "<Configuration" before the ID and ends after the first
        // "</Configuration>" after it; null is returned if the ID or either tag is not found.
        int cfgStart = xml.LastIndexOf("<Configuration", idx);
        if (cfgStart < 0) return null;
        int cfgEnd = xml.IndexOf("</Configuration>", idx);
        if (cfgEnd < 0) return null;
        cfgEnd += "</Configuration>".Length;
        return xml.Substring(cfgStart, cfgEnd - cfgStart);
    }
}
