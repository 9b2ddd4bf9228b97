#if ONLINE || ADVANCED
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolraFen;

/// <summary>
/// SolraFen Online 主窗口
/// </summary>
public partial class MainWindow : Window
{
    public const string CurrentVersion = "1.3.3";

    private const string DefaultManifestUrl = "https://sim-plugin-portal.example/api/v1/update/manifest";
    private const string EmbeddedUpdatePublicKeyXml = "<RSAKeyValue><Modulus>ojKkqh0rEnR1/F/oO10IxIUApemyc/OGlye2pJJLaRqgKn1NvymuuKvPEAomP1YKdtg8WYAm+iL35k6HOjnqky2GmbiKAf40Z/QNRyk4GESe9jSCRd7VEGNy7SqCg2TLfHxuHCIJ527au/jXTN51o3ADREm3uQrh4827pfa0uZU+StIlM7Ohl2Uzyom0Q1pmXS+TTk003h/qi/SlnwhRBZkfFXfjhIUsRUSMK9/mr+s6NHTm0REoPZLLXNvFM/hS8wrj82Qs1vxFL4Dj/W3QXI4OW1NueO/UxCDT2pe4iSouLwRg+ov0sxNNrfcobVof+9Msvb62aCh8F9N2PaTcBQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string EditionName = "online";     // 编辑包类型：online / pro / advanced（决定 EULA 条款变体）

    private string? _pendingUpdateDir;
    private string? _pendingUpdateVersion;
    private const string DefaultSubServerUrl = "https://sim-plugin-portal.example";
    private const bool SubscriptionUiEnabled = true;

    private string? _machineCode;
    private string? _loginTicket;
    private DispatcherTimer? _loginTimer;
    private DispatcherTimer? _retryTimer;
    private int _loginPolls;
    private bool _loginBusy;
    private static LoginWindow? _loginWindowOpen;

    private bool _isBound;
    private bool _paidSubscriptionUi;
    private string? _boundNickname;
    private string? _avatarUrl;
    private string? _avatarShownUrl;
    private bool _mpSubscribed;

    private string? _sessionToken;
    private SubscriptionWindow? _subWindow;
    private string? _accountSubText;
    private bool _accountDisabled;
    private int _accountDeviceCount;

    private const string PluginDllName = "SolraFen.KinematicsBuilder.dll";
    private static MainWindow? _instance;
    private bool _backgroundMode;
    private DispatcherTimer? _sessionWatch;
    private const byte ButtonAlpha = 0x80;
    private static bool _eulaPlaceholderWarned;
    private static string? _thirdPartyNoticesText;

    private const string EulaTemplate =
        "仿真工具箱{EDITION}用户许可协议(EULA)\n版本：V{VER}丨生效日期：2026年10月24日\n许可方：示例软件开发工作室 (以下简称“甲方”)\n用户方：最终用户 (以下简称“乙方”)\n\n" +
        "第一条 软件定义与授权来源\n1.1 本协议所指“{APPNAME}”（下称“本插件”）是运行于西门子 Tecnomatix / Process Simulate 环境内的二次开发插件。\n1.2 本插件由原始权利人独立开发，原始权利人已正式授权甲方负责本插件的运营、分发及用户许可管理。\n1.3 乙方承诺：在使用本插件前，已合法取得西门子 Tecnomatix / Process Simulate 的正版授权或许可，且其使用行为符合西门子最终用户协议。因乙方未持有西门子正版授权而产生的合规纠纷，与甲方无关。\n1.4 本插件包含若干第三方开源组件（含 MIT 许可的 CGR 编码器等）。其版权与许可声明见本协议末尾「附件：第三方开源组件声明」，该附件为本协议不可分割的组成部分。\n\n" +
        "第二条 授权范围与期限\n2.1 甲方向乙方授予本插件{EDITION}的非独占、不可转让、不可再许可的有限使用权。\n2.2 授权用途仅限乙方内部非商业性测试、评估及工艺仿真研究。\n2.3 授权性质：免费{EDITION}。\n2.4 授权期限：自乙方激活之日起，至甲方发布正式版软件取代本{EDITION}、或甲方依本协议终止授权之日止。\n\n{CLAUSE3}\n\n" +
        "第四条 费用与交付\n4.1 本{EDITION}在授权期限内免费向乙方提供，甲方不收取任何授权费用。\n4.2 甲方通过官方网站、邮件等方式向乙方提供插件安装包及必要的使用说明。\n\n" +
        "第五条 使用限制\n5.1 乙方不得对本插件进行反编译、逆向工程、反汇编，或修改、绕过其许可校验逻辑与有效期限制。\n5.2 乙方不得将本{EDITION}用于商业生产项目，亦不得以此对外提供收费服务。\n5.3 乙方不得公开或私下分发、出租、转售、出借本插件及其许可文件。\n5.4 第 5.1–5.3 条仅适用于甲方软件部分；附件列明的第三方开源组件按其自身许可授权，乙方对该等组件享有的权利（含复制、修改、再分发）不因本条而受限。\n\n{CLAUSE6}\n\n{CLAUSE7}\n\n" +
        "第八条 免责声明与责任限制\n8.1 本插件按“现状”提供。甲方不对其稳定性、无缺陷性及仿真结果的准确性作出绝对担保；乙方在重大工程决策中应使用正式版软件进行交叉验证。\n8.2 因乙方违反本协议、或因乙方自身软硬件环境所导致的任何损失，甲方不承担责任。\n8.3 除法律强制规定的责任外，甲方就本协议承担的累计赔偿责任以乙方就该许可实际支付的费用为上限；本{EDITION}为免费提供的，该上限为零。\n8.4 涉及个人信息处理的责任与规则，以《隐私政策》（第七条）为准。\n\n" +
        "第九条 协议终止与管辖\n9.1 乙方违反第五条任一款项的，甲方有权立即终止授权、撤销许可文件，并保留追究法律责任的权利。\n9.2 授权终止后，乙方应停止使用并删除本插件及其许可文件。\n9.3 本协议适用中华人民共和国大陆地区法律。因本协议产生的争议，双方应友好协商；协商不成的，提交甲方所在地有管辖权的人民法院诉讼解决。\n\n" +
        "第十条 协议更新\n10.1 甲方可因法律法规变化或功能调整更新本协议；更新后的协议随新版本安装包提供，并在安装器中展示。\n10.2 涉及个人信息处理目的、信息种类或对外提供对象的重大变更时，甲方将更新《隐私政策》并重新取得乙方的单独同意。\n\n" +
        "第十一条 其他\n11.1 若本协议任何条款被认定无效或不可执行，其余条款仍然有效。\n11.2 本协议连同《隐私政策》（在线版适用）与「附件：第三方开源组件声明」共同构成双方就本插件的完整约定。\n11.3 联系邮箱：contact@sim-plugin-portal.example（个人信息保护、许可与开源声明事务通用；我们将在 15 个工作日内答复）。\n\n" +
        "乙方勾选并继续使用，即视为已阅读、理解并同意本协议全部条款（含上述附件）。";

    private const double BlobPeriodSeconds = 8d;
    private DispatcherTimer? _blobTimer;
    private DateTime _blobStart;
    private bool _blobClipHooked;
    private string? _payExpiryText;
    private static System.Threading.Mutex? _bgUpdateMutex;

    private static string WxSessionPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SolraFen", "wx_session.json");
    private static string VersionMarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolraFen", "deployed_version.txt");

    private static IEnumerable<string> GetPdpsRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var versioned = new List<string>();
        var others = new List<string>();

        string env = "";
        try { env = Environment.GetEnvironmentVariable("TECNOMATIX_PATH") ?? ""; } catch { }

        string[] driveRoots = { @"C:\Program Files", @"D:\Program Files", @"E:\Program Files" };
        foreach (string cand in driveRoots)
        {
            try
            {
                if (!Directory.Exists(cand)) continue;
                foreach (string d in Directory.GetDirectories(cand, "Tecnomatix*"))
                    Collect(d);
            }
            catch { }
        }

        void Collect(string d)
        {
            foreach (string sub in new[] { @"eMPower\DotNetCommands\test", @"eMPower\DotNetCommands\SolraFen.KinematicsBuilder" })
            {
                if (File.Exists(Path.Combine(d, sub, PluginDllName))) { if (seen.Add(d)) versioned.Add(d); return; }
            }
            if (seen.Add(d)) others.Add(d);
        }

        versioned.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        others.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

        var result = new List<string>();
        if (!string.IsNullOrWhiteSpace(env))
        {
            string e = env.TrimEnd('\\');
            if (seen.Contains(e)) result.Add(e);
        }
        foreach (string v in versioned) if (!result.Contains(v)) result.Add(v);
        foreach (string o in others) if (!result.Contains(o)) result.Add(o);
        if (!string.IsNullOrWhiteSpace(env))
        {
            string ne = env.TrimEnd('\\');
            if (Directory.Exists(ne) && !result.Contains(ne)) result.Insert(0, ne);
        }
        return result;
    }

    private static string? TryReadDeployedVersion(string root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root)) return null;
            string installRoot = root.TrimEnd('\\');
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(installRoot); i++)
            {
                if (Directory.Exists(Path.Combine(installRoot, "eMPower", "DotNetCommands"))) break;
                string? parent = Path.GetDirectoryName(installRoot);
                if (string.IsNullOrEmpty(parent) || parent == installRoot) break;
                installRoot = parent;
            }
            foreach (var sub in new[] { @"eMPower\DotNetCommands\test", @"eMPower\DotNetCommands\SolraFen.KinematicsBuilder" })
            {
                string dll = Path.Combine(installRoot, sub, PluginDllName);
                if (!File.Exists(dll)) continue;
                string? v = FileVersionInfo.GetVersionInfo(dll).ProductVersion;
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        catch { }
        return null;
    }

    private static bool HasSubscriptionUiMarker(string dllPath)
    {
        try
        {
            if (!File.Exists(dllPath)) return false;
            byte[] buf = File.ReadAllBytes(dllPath);
            if (Encoding.UTF8.GetString(buf).IndexOf("SolraFen.SubscriptionUi", StringComparison.Ordinal) >= 0) return true;
            if (Encoding.Unicode.GetString(buf).IndexOf("SolraFen.SubscriptionUi", StringComparison.Ordinal) >= 0) return true;
        }
        catch { }
        return false;
    }

    private static bool HasPaidSubscriptionPlugin()
    {
        foreach (string root in GetPdpsRoots())
        {
            try
            {
                string installRoot = root.TrimEnd('\\');
                foreach (string sub in new[] { @"eMPower\DotNetCommands\test", @"eMPower\DotNetCommands\SolraFen.KinematicsBuilder" })
                {
                    string dll = Path.Combine(installRoot, sub, PluginDllName);
                    if (HasSubscriptionUiMarker(dll)) return true;
                }
                string rootName = Path.GetFileName(installRoot);
                if (rootName.StartsWith("Tecnomatix_", StringComparison.OrdinalIgnoreCase))
                {
                    string ver = rootName.Substring("Tecnomatix_".Length);
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string u = Path.Combine(appData, "Siemens", "Tecnomatix_" + ver, "Plugins", PluginDllName);
                    if (HasSubscriptionUiMarker(u)) return true;
                }
            }
            catch { }
        }
        return false;
    }

    private void RefreshSubscriptionUiFromPlugin()
    {
        bool subOpen = HasPaidSubscriptionPlugin();
        _paidSubscriptionUi = subOpen;
        btnSubscribe.Visibility = subOpen ? Visibility.Visible : Visibility.Collapsed;
        if (subOpen)
        {
            btnSubscribe.IsEnabled = true;
            btnSubscribe.Opacity = 1.0;
            btnSubscribe.ToolTip = "订阅";
        }
        else
        {
            btnSubscribe.IsEnabled = false;
            btnSubscribe.ToolTip = "订阅功能暂未开放";
        }
    }

    private static string? ReadDeployedVersionFromDisk()
    {
        try
        {
            string? inBox = null;
            try { inBox = _instance?.txtPdpsPath?.Text?.Trim(); } catch { }
            if (!string.IsNullOrWhiteSpace(inBox))
            {
                var v = TryReadDeployedVersion(inBox);
                if (!string.IsNullOrEmpty(v)) return v;
            }
        }
        catch { }
        try
        {
            string p = LastDeployedRootPath;
            if (File.Exists(p))
            {
                string? prev = File.ReadAllText(p).Trim();
                if (!string.IsNullOrWhiteSpace(prev))
                {
                    var v = TryReadDeployedVersion(prev);
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
        }
        catch { }
        try
        {
            string? best = null;
            foreach (var r in GetPdpsRoots())
            {
                string? v = TryReadDeployedVersion(r);
                if (!string.IsNullOrEmpty(v))
                    if (best == null || IsNewerVersion(v, best)) best = v;
            }
            if (!string.IsNullOrEmpty(best)) return best;
        }
        catch { }
        return null;
    }

    private static string LastDeployedRootPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolraFen", "deployed_root.txt");

    private static string GetDeployedVersion()
    {
        string? disk = ReadDeployedVersionFromDisk();
        if (!string.IsNullOrEmpty(disk)) return disk;
        try
        {
            string p = VersionMarkerPath;
            if (File.Exists(p))
            {
                string? v = File.ReadAllText(p).Trim();
                if (!string.IsNullOrEmpty(v)) return v;
            }
        }
        catch { }
        return CurrentVersion;
    }

    private static void SetDeployedVersion(string version)
    {
        try
        {
            string p = VersionMarkerPath;
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, version);
        }
        catch { }
    }

    private static void PublishSelfForPlugin()
    {
        try
        {
            string? src = Environment.ProcessPath;
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraFen");
            Directory.CreateDirectory(dir);
            string dst = Path.Combine(dir, "SolraFen_Online.exe");
            bool copy = true;
            try
            {
                if (File.Exists(dst))
                {
                    var si = new FileInfo(src);
                    var di = new FileInfo(dst);
                    copy = si.Length != di.Length || !string.Equals(FileVersionOf(src), FileVersionOf(dst), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            if (copy && !string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
            {
                try { if (File.Exists(dst)) File.Delete(dst); } catch { }
                File.Copy(src, dst, true);
            }
            File.WriteAllText(Path.Combine(dir, "shell_path.txt"), src);
            try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SolraFen"); k?.SetValue("ShellExe", src); } catch { }
        }
        catch { }
    }

    private static string FileVersionOf(string path)
    {
        try { return FileVersionInfo.GetVersionInfo(path).ProductVersion ?? ""; }
        catch { return ""; }
    }

    internal static bool IsBackgroundMode => _instance != null && _instance._backgroundMode;

    public MainWindow() : this(false) { }

    private string _subServer = DefaultSubServerUrl;

    internal MainWindow(bool backgroundMode)
    {
        _backgroundMode = backgroundMode;
        _instance = this;
        InitializeComponent();

        string defaultPdps = GetDefaultPdpsPath();
        if (string.IsNullOrEmpty(defaultPdps))
        {
            if (!_backgroundMode)
            {
                MessageBox.Show(
                    "未检测到已安装的 PDPS。\n\n" +
                    "请手动选择 PDPS 安装根目录下的 \"eMPower\" 文件夹。\n" +
                    "（例如：C:\\Program Files\\Tecnomatix_2307\\eMPower）",
                    "未找到 PDPS", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            defaultPdps = "";
        }

        txtPdpsPath.Text = defaultPdps;
        RefreshVersionDisplay();
        UpdateStatus("就绪");
        eulaRow.Visibility = Visibility.Visible;
        if (_backgroundMode) return;
        // 微信扫码登录面板 + 会话同步
        InitWechatLoginPanel();
        StartSessionWatcher();
        _ = Task.Run(PublishSelfForPlugin); // 后台发布安装器壳（不影响界面流畅性）
        // 手动检查更新按钮
        btnCheckUpdate.Visibility = Visibility.Visible;
        Loaded += OnLoaded_AutoCheck;
        ApplyOnlineTheme();
    }

    private static string SharedSessionFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SolraFen", "wx_session.json");

    private static string ReadSharedSessionToken()
    {
        try
        {
            if (!File.Exists(SharedSessionFile)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(SharedSessionFile));
            if (doc.RootElement.TryGetProperty("session_token", out var tok) && tok.ValueKind == JsonValueKind.String)
                return tok.GetString() ?? "";
        }
        catch { }
        return "";
    }

    private void StartSessionWatcher()
    {
        try
        {
            _sessionWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _sessionWatch.Tick += (_, _) =>
            {
                try
                {
                    string tok = ReadSharedSessionToken();
                    if (string.Equals(tok ?? "", _sessionToken ?? "", StringComparison.Ordinal)) return; // 无变化：跳过
                    _sessionToken = string.IsNullOrEmpty(tok) ? null : tok;
                    if (string.IsNullOrEmpty(_sessionToken))
                    {
                        _boundNickname = null; _avatarUrl = null;
                        ApplyBoundState(null);
                    }
                    else
                    {
                        LoadWxSession();          // 重新读取本地会话 + 头像
                        ApplyBoundState(_boundNickname);
                        RefreshAccountStateAsync();
                    }
                }
                catch { }
            };
            _sessionWatch.Start();
        }
        catch { }
    }

    private void RefreshVersionDisplay()
    {
        txtVersion.Inlines.Clear();
        txtVersion.Inlines.Add(new Run("SolraFen ") { Foreground = Brushes.White });
        txtVersion.Inlines.Add(new Run("v" + GetDeployedVersion()) { Foreground = new SolidColorBrush(AccentColor) });
    }
    private static Color AccentColor => Color.FromRgb(168, 85, 247);

    private void ApplyOnlineTheme()
    {
        try
        {
            // —— 极光渐变主面板 ——
            var bg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.3, 1) };
            bg.GradientStops.Add(new GradientStop(Color.FromRgb(21, 8, 38), 0.0));
            bg.GradientStops.Add(new GradientStop(Color.FromRgb(31, 13, 56), 0.35));
            bg.GradientStops.Add(new GradientStop(Color.FromRgb(40, 18, 71), 0.65));
            bg.GradientStops.Add(new GradientStop(Color.FromRgb(26, 10, 46), 1.0));
            bgPanel.Background = bg;

            // —— 浅紫网格（Hex 图层 #A855F7，不透明度≈13%）——
            var dp = new GeometryDrawing(Brushes.Transparent,
                new Pen(new SolidColorBrush(Color.FromArgb(0x22, AccentColor.R, AccentColor.G, AccentColor.B)), 0.4),
                new RectangleGeometry(new Rect(0, 0, 28, 32)));
            var db = new DrawingBrush(dp) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 28, 32), ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 28, 32), ViewboxUnits = BrushMappingMode.Absolute };
            db.Freeze(); hexLayer.Background = db;

            // —— 标题圆点强调色 ——
            titleDot.Fill = new SolidColorBrush(AccentColor);
            if (titleDot.Effect is System.Windows.Media.Effects.DropShadowEffect ds) ds.Color = AccentColor;
            // 底部按钮半透明底色（alpha 0.5），便于透出极光渐变
            foreach (var b in new[] { btnDeploy, btnUninstall, btnCheckUpdate, btnLayoutRepair }) // 部署·插件重装·手动检查更新·布局修复
                if (b.Background is SolidColorBrush br && br.Color.A > ButtonAlpha)
                    b.Background = new SolidColorBrush(Color.FromArgb(ButtonAlpha, br.Color.R, br.Color.G, br.Color.B));


            // —— 按钮 / 圆点等强调色统一为新紫色（遍历含模板内的所有控件）——
            Loaded += (_, __) => { try { RecolorAccents(this, ThemeBaseAccent, AccentColor); } catch { } };
        }
        catch { /* 主题失败不影响主功能 */ }
    }
    /// <summary>把整棵视觉树里的强调色画笔换成 to（含控件模板内的前景/描边）。</summary>
        private static void RecolorAccents(System.Windows.DependencyObject root, System.Windows.Media.Color from, System.Windows.Media.Color to)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is System.Windows.Controls.Border bd) { Swap(bd, System.Windows.Controls.Border.BackgroundProperty); Swap(bd, System.Windows.Controls.Border.BorderBrushProperty); }
                if (child is System.Windows.Controls.Control ctl) { Swap(ctl, System.Windows.Controls.Control.BackgroundProperty); Swap(ctl, System.Windows.Controls.Control.ForegroundProperty); Swap(ctl, System.Windows.Controls.Control.BorderBrushProperty); }
                if (child is System.Windows.Controls.TextBlock tb) { Swap(tb, System.Windows.Controls.TextBlock.ForegroundProperty); foreach (var inline in tb.Inlines) { if (inline is System.Windows.Documents.Run r) Swap(r, System.Windows.Documents.TextElement.ForegroundProperty); if (inline is System.Windows.Documents.Hyperlink h) Swap(h, System.Windows.Documents.TextElement.ForegroundProperty); } }
                if (child is System.Windows.Shapes.Shape shp) { Swap(shp, System.Windows.Shapes.Shape.FillProperty); Swap(shp, System.Windows.Shapes.Shape.StrokeProperty); }
                RecolorAccents(child, from, to);
            }

            // 只写回确实换了色的画笔：原样写回会成为本地值，盖过样式触发器（悬停、禁用等）
            void Swap(System.Windows.DependencyObject o, System.Windows.DependencyProperty p)
            {
                var b = (System.Windows.Media.Brush)o.GetValue(p);
                var nb = SwapAccent(b, from, to);
                if (!ReferenceEquals(nb, b)) o.SetValue(p, nb);
            }
        }
    private static System.Windows.Media.Brush SwapAccent(System.Windows.Media.Brush b, System.Windows.Media.Color from, System.Windows.Media.Color to)
        {
            if (b is not System.Windows.Media.SolidColorBrush s) return b;
            // 只替换 RGB 与 from 相同的画笔，其余维持不变
            if (s.Color.R != from.R || s.Color.G != from.G || s.Color.B != from.B) return b;
            var c = s.Color;
            return new System.Windows.Media.SolidColorBrush(c.A == from.A ? to : System.Windows.Media.Color.FromArgb(c.A, to.R, to.G, to.B));
        }


    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) { try { DragMove(); } catch (Exception) { } } }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
#endif
