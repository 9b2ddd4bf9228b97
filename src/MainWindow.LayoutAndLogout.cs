/*
 * Handles the main window's ribbon layout text, its list of install directories and its WeChat
 * account logout. NormalizeIndent re-indents a layout fragment under a given target indent, with
 * CountUnits measuring the indentation. GetFallbackLayoutXml supplies a fixed ribbon category.
 * AddPdpsCandidate files existing directories into two lists inside a PdpsCandidates value. The
 * switch-account button either starts login or, after confirmation, calls LogoutAccountAsync,
 * which clears the session fields, saved session, plugin state and WebView2 login data whether or
 * not the server call succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace SolraFen
{
    public partial class MainWindow : Window
    {
        private static readonly Color ThemeBaseAccent = Color.FromRgb(0x00, 0xD4, 0xCC);
        private static readonly string[] PluginWebView2Deps =
        {
            "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll"
        };

        private static readonly string[] BackgroundPdpsProcesses =
        {
            "PDProcess",
            "Tecnomatix",
            "eMServer",
            "Tune"
        };

        /// <summary>
        /// Works in two passes: first it infers the indent unit used inside the fragment, then it
        /// rebuilds every line's leading whitespace as targetIndent plus that unit repeated per
        /// nesting depth.
        /// </summary>
        private static string NormalizeIndent(string layout, string targetIndent)
        {
            string sourceIndent = "\t";
            var lines = layout.Split('\n');
            // 自检：找任意一行以 "\t<" 或 " <" 开头且不是 </ 的标签
            for (int i = 1; i < lines.Length; i++)
            {
                int n = 0;
                while (n < lines[i].Length && (lines[i][n] == '\t' || lines[i][n] == ' ')) n++;
                if (n > 0 && n < lines[i].Length && lines[i][n] == '<' && n + 1 < lines[i].Length && lines[i][n + 1] != '/')
                {
                    string lead = lines[i].Substring(0, n);
                    if (lead.Length > targetIndent.Length)
                    {
                        sourceIndent = lead.Substring(targetIndent.Length);
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(sourceIndent)) sourceIndent = "\t";

            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                // Empty lines are dropped. Splitting on '\n' only leaves a '\r' on CRLF lines, so
                // those count as non-empty and are kept.
                if (string.IsNullOrEmpty(line)) continue;
                int n = 0;
                while (n < line.Length && (line[n] == '\t' || line[n] == ' ')) n++;
                if (n == 0)
                {
                    // A tag with no indentation is pushed under targetIndent. Other unindented
                    // text is copied unchanged.
                    if (line.TrimStart().StartsWith("<"))
                        sb.Append(targetIndent).Append(line).Append('\n');
                    else
                        sb.Append(line).Append('\n');
                    continue;
                }
                string lead = line.Substring(0, n);
                int depth = 0;
                if (lead.StartsWith(targetIndent))
                {
                    string rest = lead.Substring(targetIndent.Length);
                    depth = CountUnits(rest, sourceIndent);
                    // When the remainder has no whole unit at its start, depth falls back to its
                    // length divided by the unit length, at least 1. For example, a unit of two
                    // spaces and a remainder of "\t" give max(1, 1/2) = 1.
                    if (depth == 0 && rest.Length > 0) depth = Math.Max(1, rest.Length / Math.Max(1, sourceIndent.Length));
                }
                else
                {
                    // A lead that doesn't start with targetIndent is treated as one level too deep
                    // and clamped at zero. For example, targetIndent "\t\t", unit "\t" and lead
                    // "\t" give depth 1 - 1 = 0, so the new lead is "\t\t".
                    depth = CountUnits(lead, sourceIndent) - 1;
                    if (depth < 0) depth = 0;
                }
                string newLead = targetIndent;
                for (int i = 0; i < depth; i++) newLead += sourceIndent;
                sb.Append(newLead).Append(line.Substring(n)).Append('\n');
            }
            // Each appended line ends in '\n', so the trailing one is trimmed off the result.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Counts how many back-to-back copies of unit open s and stops at the first mismatch.
        /// "\t\t &lt;" with "\t" gives 2, and an empty s or unit gives 0.
        /// </summary>
        private static int CountUnits(string s, string unit)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(unit)) return 0;
            int c = 0;
            for (int i = 0; i + unit.Length <= s.Length && s.Substring(i, unit.Length) == unit; i += unit.Length) c++;
            return c;
        }

        /// <summary>
        /// One Category element with five custom panels holding 3, 4, 3, 18 and 1 ribbon items,
        /// each with a Small or Large default icon. It is returned as a single line with no line
        /// breaks.
        /// </summary>
        private static string GetFallbackLayoutXml()
        {
            return "<Category IsCustom=\"1\">"
                 + "<Name>SolraFen</Name>"
                 + "<Panels>"
                 + "<Panel IsCustom=\"1\"><Name>Quick Select</Name><Items>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.SelectWeldPointsCommand\" DefaultIcon=\"Small\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.SelectViaPointsCommand\" DefaultIcon=\"Small\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.SelectSeamMfgCommand\" DefaultIcon=\"Small\"/>"
                 + "</Items></Panel>"
                 + "<Panel IsCustom=\"1\"><Name>Robotic Tools</Name><Items>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.ExportWeldPointsWithRadiusCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.JtToolsCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.CatiaToolsCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.RobotReplaceCommand\" DefaultIcon=\"Large\"/>"
                 + "</Items></Panel>"
                 + "<Panel IsCustom=\"1\"><Name>Path Tools</Name><Items>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.BatchAddOLPRemarkCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.ExportWeldPointsToExcelCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.WeldPointSortCommand\" DefaultIcon=\"Large\"/>"
                 + "</Items></Panel>"
                 + "<Panel IsCustom=\"1\"><Name>Toolkit</Name><Items>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.CylinderBuilderCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.HingeBuilderCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.ExportRobotTCPToolframeCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.RobotQuickHomeCommand\" DefaultIcon=\"Small\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.CheckRobotFrameOffsetCommand\" DefaultIcon=\"Small\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.WeldParameterEditorCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.RobotLibraryCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.ScreenshotToExcelCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.RobotTrajectoryPlannerCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.CreateApproachRetractCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.OpenJTResourceCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.SectionPlaneExportJTCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.ExcelWeldPointImportCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.TrajectoryCollisionCheckCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.WeldPointReferenceAssignmentCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.ServoGunDefinitionCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.FastColorCommand\" DefaultIcon=\"Large\"/>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.RobotBackupCommand\" DefaultIcon=\"Large\"/>"
                 + "</Items></Panel>"
                 + "<Panel IsCustom=\"1\"><Name>HelpAbout</Name><Items>"
                 + "<RibbonItem Id=\"SolraFen.KinematicsBuilder.HelpDocumentCommand\" DefaultIcon=\"Large\"/>"
                 + "</Items></Panel>"
                 + "</Panels></Category>";
        }

        // ---------------------------------------------------------------------------
        // 文件检测工具
        // ---------------------------------------------------------------------------
        private static void AddPdpsCandidate(string dir, ref PdpsCandidates candidates)
        {
            // Adds dir to the candidates only if it exists and holds an eMPower\DotNetCommands
            // subfolder. Any exception for one path, including null lists in candidates, is
            // swallowed and that path is skipped.
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
                if (!Directory.Exists(Path.Combine(dir, "eMPower", "DotNetCommands"))) return;
                // Trailing backslashes are trimmed so "X\" and "X" count as the same entry, and so
                // GetFileName returns the last folder name instead of an empty string.
                string norm = dir.TrimEnd('\\');
                string leaf = Path.GetFileName(norm);
                if (leaf.StartsWith("TecnomatixShared", StringComparison.OrdinalIgnoreCase)) return; // 共享数据根目录，绝不能当作安装目录
                // A directory already seen, by the set's own comparer, is not added to either list
                // a second time.
                if (!candidates.seen.Add(norm)) return;
                bool looksVersioned = false;
                // Only the first '_' is checked. "Tecnomatix_2301" is versioned, while
                // "Tecnomatix", "Tecnomatix_" and "A_B_1" go to others.
                int idx = leaf.IndexOf('_');
                if (idx >= 0 && idx + 1 < leaf.Length && char.IsDigit(leaf[idx + 1])) looksVersioned = true;
                if (looksVersioned) candidates.versioned.Add(norm); else candidates.others.Add(norm);
            }
            catch { /* ignore single path failure */ }
        }

        // ---------------------------------------------------------------------------
        // 自动更新（PDPS_Online 终端）
        // ---------------------------------------------------------------------------
        public class UpdateManifest
        {
            /// <summary>
            /// JSON keys are lower camel case. Files lists each file with its name, SHA-256 text
            /// and download URL.
            /// </summary>
            [JsonPropertyName("version")] public string Version { get; set; }
            [JsonPropertyName("releaseDate")] public string ReleaseDate { get; set; }
            [JsonPropertyName("changelog")] public string Changelog { get; set; }
            [JsonPropertyName("files")] public List<UpdateFile> Files { get; set; }
        }
        public class UpdateFile
        {
            [JsonPropertyName("name")] public string Name { get; set; }
            [JsonPropertyName("sha256")] public string Sha256 { get; set; }
            [JsonPropertyName("url")] public string Url { get; set; }
        }

        // ---------------------------------------------------------------------------
        // 微信订阅登录（终端鉴权）
        // ---------------------------------------------------------------------------
        private async void btnSwitchAccount_Click(object sender, RoutedEventArgs e)
        {
            // Without a configured server address neither login nor logout can run, so the user is
            // only shown where to put SubServer.txt.
            if (string.IsNullOrEmpty(_subServer))
            {
                MessageBox.Show("未配置订阅服务器。\n请在 exe 同目录放置 SubServer.txt（内容为服务地址）。",
                                "微信登录", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Either a bound flag or a non-empty session token counts as logged in.
            bool loggedIn = _isBound || !string.IsNullOrEmpty(_sessionToken);

            if (loggedIn)
            {
                // 已登录 → 确认后退出登录
                var ans = MessageBox.Show(
                    "当前登录：" + (_boundNickname ?? "微信用户") + "\n" + _accountSubText
                    + "\n\n退出后本机将失去订阅（订阅仍保留在你微信账号上，重新登录即可恢复）。\n是否退出登录？",
                    "退出微信登录", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes, including closing the dialog, leaves the session
                // untouched.
                if (ans != MessageBoxResult.Yes) return;

                // The button stays disabled while the logout awaits, so a second click can't start
                // another logout at the same time.
                btnSwitchAccount.IsEnabled = false;
                await LogoutAccountAsync();
                btnSwitchAccount.IsEnabled = true;
                ApplyBoundState(null);

                UpdateStatus("已退出微信登录");
                // The subscription window may not exist. Its failure must not undo the logout that
                // has already happened.
                try { _subWindow?.ApplyLoggedOutState(null); } catch { }
            }
            else
            {
                // Not logged in, so the same button opens the login flow instead.
                await OpenLoginWindowAsync();
            }
        }

        /// <summary>
        /// Always returns true. Server errors never stop the local cleanup, so the machine ends up
        /// logged out even when the server can't be reached.
        /// </summary>
        private async Task<bool> LogoutAccountAsync()
        {
            try
            {
                // The server is told only when both a token and an address exist. Otherwise only
                // local state is cleared.
                if (!string.IsNullOrEmpty(_sessionToken) && !string.IsNullOrEmpty(_subServer))
                {
                    // Waits at most 10 seconds. A timeout throws, and the empty catch below
                    // absorbs it.
                    using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    var body = JsonSerializer.Serialize(new { sessionToken = _sessionToken });
                    // The response status isn't read, so a failed logout on the server looks the
                    // same as a successful one.
                    await hc.PostAsync(_subServer + "/api/v1/account/logout",
                        new StringContent(body, Encoding.UTF8, "application/json"));
                }
            }
            catch { }

            // 清本地会话
            _sessionToken = null;
            _boundNickname = null;
            _mpSubscribed = false;
            _isBound = false;
            _accountSubText = null;
            _accountDisabled = false;
            _accountDeviceCount = 0;
            SaveWxSession();   // 覆写为空，防止自动登录拿回旧 token
            ClearPluginLocalState();

            // The login window is closed and its reference and busy flag are reset, so a later
            // login starts fresh.
            try { _loginWindowOpen?.Close(); } catch { }
            _loginWindowOpen = null;
            _loginBusy = false;

            // 清除 WebView2 本地登录数据
            ClearWebView2LoginData();

            return true;
        }

        /// <summary>
        /// The struct doesn't create its collections. All three fields must be set before
        /// AddPdpsCandidate is called, or every call ends in its catch and adds nothing.
        /// </summary>
        private struct PdpsCandidates
        {
            public HashSet<string> seen;
            public List<string> versioned;
            public List<string> others;
        }
    }
}
