/*
 * Runs the subscription purchase window. It loads plans and contact details from the subscription
 * server and shows them as selectable cards under three tabs (free, subscription, perpetual). It
 * also shows device and account status from the device-status endpoint. Picking a plan while a
 * session token is held starts a short timer that calls PrepayAsync, which posts a prepay order,
 * downloads the payment QR image and polls the order status every two seconds until it is paid,
 * closed or timed out. The session token is shared with the host through wx_session.json in
 * roaming application data and re-read on load and on each activation after the first load; the
 * last clicked plan and tab go to ui_state.json in local application data. The host supplies
 * login, invoice, referral and cleanup callbacks and listens for logout and session-change events,
 * while most UI and I/O failures are swallowed and reported in the notice bar or status card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolraFen
{
    public partial class SubscriptionWindow : Window
    {
        /// <summary>
        /// Card size in WPF units; the outer click area that CreatePlanCard builds is 12 units
        /// taller than this to leave room for the tag badge.
        /// </summary>
        private const int CardW = 196;  
        private const int CardH = 132;  
        private const int CardGap = 10;
        /// <summary>
        /// Distance one arrow click or wheel notch scrolls: 196 + 10 = 206, one card plus its right
        /// margin, so paging from offset 0 lands on card boundaries.
        /// </summary>
        private const int Step = CardW + CardGap;

        /// <summary>
        /// Server base URL with trailing slashes removed in the constructor, so endpoint paths such
        /// as /api/v1/pay/plans can be appended directly.
        /// </summary>
        private readonly string _server;
        /// <summary>
        /// Machine code sent with every status, prepay and bind request; never null after
        /// construction.
        /// </summary>
        private readonly string _machine;
        /// <summary>
        /// Current session token; null or empty means not logged in. SyncSessionFromDisk,
        /// btnRelogin_Click and ApplyLoggedOutState change it at runtime, and the prepay, invoice
        /// and referral requests read it at call time.
        /// </summary>
        private string? _sessionToken;  
        /// <summary>
        /// Set before the catalog request starts, so LoadFreeCatalogAsync runs at most once per
        /// window even when that request fails.
        /// </summary>
        private bool _freeCatalogLoaded;

        /// <summary>
        /// Id of the highlighted plan, or null on the free and empty tabs; PrepayAsync looks the
        /// plan up by this id.
        /// </summary>
        private string? _selectedPlanId;
        private bool _hasPaidOrders;
        /// <summary>
        /// Set in LoadAsync's finally block; until then the Activated handler returns at once, so
        /// the first activation does not run a second load alongside the initial one.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Order number of the current prepay order; non-empty means a QR code was issued, which
        /// stops SelectPlan from arming another automatic prepay.
        /// </summary>
        private string? _outTradeNo;
        /// <summary>
        /// Created anew by StartPolling for each order; its IsEnabled state tells RenderStatus and
        /// btnMain_Click whether a payment is being waited on.
        /// </summary>
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Fires 300 ms after a clicked plan card; each click restarts it, so only the last of
        /// several quick clicks leads to a prepay request.
        /// </summary>
        private DispatcherTimer? _debounce;
        /// <summary>
        /// Fires 700 ms after any plan selection made while logged in with no open order; its
        /// handler checks order, busy flag and token again before calling PrepayAsync.
        /// </summary>
        private DispatcherTimer? _autoPrepay;
        /// <summary>
        /// Status polls done for the current order; reset to zero before StartPolling and checked
        /// against 150 in PollAsync.
        /// </summary>
        private int _polls;
        /// <summary>
        /// True while PrepayAsync runs; blocks a second overlapping prepay and keeps RenderStatus
        /// from overwriting the main button caption.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Host login flow; it must return true when login finished, after which btnRelogin_Click
        /// reads the token from the shared session file rather than from the handler.
        /// </summary>
        public Func<Task<bool>>? LoginHandler;
        public Action? InvoiceHandler;
        /// <summary>
        /// Host referral dialog; a true result makes OpenReferralAsync reload plans and status.
        /// </summary>
        public Func<bool>? ReferralHandler;
        public event Action? LogoutRequested;
        /// <summary>
        /// Raised after an in-window login with the new token and the nickname, which falls back to
        /// a placeholder when blank.
        /// </summary>
        public event Action<string, string>? SessionChanged; 
        /// <summary>
        /// Invoked first during logout in btnUnbind_Click, before LogoutRequested is raised.
        /// </summary>
        public Action? LocalStateCleanup;

        /// <summary>
        /// Path of the per-user UI state file; the getter tries to create the folder on every read
        /// and ignores failures, so writes to the returned path can still fail and are caught by
        /// the callers.
        /// </summary>
        private static string UiStatePath
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraFen");
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                catch
                {
                }

                return Path.Combine(dir, "ui_state.json");
            }
        }

        /// <summary>
        /// Stores the plan and tab the user last clicked; only non-silent selections call it, so
        /// automatic choices made by SwitchTab never overwrite it. Nulls are saved as empty strings
        /// and write failures are ignored.
        /// </summary>
        private void SaveLastPlan(string? planId, string? tab)
        {
            try
            {
                var state = new
                {
                    last_plan_id = planId ?? "",
                    last_tab = tab ?? "",
                    saved_at = DateTime.UtcNow.ToString("o"),
                };
                System.IO.File.WriteAllText(UiStatePath, JsonSerializer.Serialize(state));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads back the two keys SaveLastPlan writes; both outputs stay null when the file is
        /// missing, unreadable or not valid JSON, and saved_at is not read.
        /// </summary>
        private void LoadLastPlan(out string? planId, out string? tab)
        {
            planId = null;
            tab = null;
            try
            {
                var path = UiStatePath;
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("last_plan_id", out var id))
                {
                    planId = id.GetString();
                }

                if (doc.RootElement.TryGetProperty("last_tab", out var t))
                {
                    tab = t.GetString();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Never null: an unset token is exposed as an empty string.
        /// </summary>
        internal string CurrentSessionToken => _sessionToken ?? "";

        /// <summary>
        /// Plans from the last successful FetchPlansAsync across all tabs; PlansForTab filters this
        /// list by GroupKey.
        /// </summary>
        private readonly List<PlanVm> _plans = new();

        /// <summary>
        /// View model for one entry of the plans response, with the formatted texts used by the
        /// cards and the amount area.
        /// </summary>
        private sealed class PlanVm
        {
            public string Id = "";
            public string Name = "";
            public int Days;
            public int PriceCents;
            public int? OrigPriceCents;
            public string? Tag;
            public string? Group;

            /// <summary>
            /// A plan of 36500 days or more counts as perpetual: it gets the perpetual group by
            /// default, the forever day label and no per-day price.
            /// </summary>
            public bool IsForever => Days >= 36500;

            /// <summary>
            /// Tab key the plan is listed under: a server-sent group wins, otherwise the duration
            /// picks perpetual or subscription. A group matching none of the three tab names leaves
            /// the plan on no tab.
            /// </summary>
            public string GroupKey
            {
                get
                {
                    if (!string.IsNullOrEmpty(Group))
                    {
                        return Group!;
                    }

                    return IsForever ? "perpetual" : "subscription";
                }
            }

            /// <summary>
            /// Formats cents as yuan and drops decimals for whole amounts: 3000 gives ¥30, 1990
            /// gives ¥19.90.
            /// </summary>
            public static string Yuan(int cents) =>
                "¥" + (cents % 100 == 0 ? (cents / 100).ToString() : (cents / 100.0).ToString("0.00"));

            public string PriceText => Yuan(PriceCents);

            /// <summary>
            /// Empty when there is no original price or it is zero or negative; CreatePlanCard then
            /// shows a blank line.
            /// </summary>
            public string OrigPriceText =>
                OrigPriceCents is > 0 ? Yuan(OrigPriceCents.Value) : "";

            /// <summary>
            /// Uses the largest whole unit that divides the duration: 365 gives 1 年, 730 gives 2 年,
            /// 90 gives 3 个月, 360 gives 12 个月 because it is not a multiple of 365, and 45 gives 45
            /// 天.
            /// </summary>
            public string DayText
            {
                get
                {
                    if (IsForever)
                    {
                        return "永久有效";
                    }

                    if (Days == 1)
                    {
                        return "1 天";
                    }

                    if (Days % 365 == 0)
                    {
                        return (Days / 365) + " 年";
                    }

                    if (Days % 30 == 0)
                    {
                        return (Days / 30) + " 个月";
                    }

                    return Days + " 天";
                }
            }

            /// <summary>
            /// Per-day price, hidden for perpetual and one-day plans. Values under 0.1 get three
            /// decimals so they do not round to zero: 1990 cents over 30 days gives ≈ ¥0.66 / 天,
            /// 2000 cents over 365 days gives ≈ ¥0.055 / 天.
            /// </summary>
            public string PerDayText
            {
                get
                {
                    if (IsForever || Days <= 1)
                    {
                        return "";
                    }

                    double perDay = (PriceCents / 100.0) / Days;
                    return "≈ ¥" + (perDay < 0.1 ? perDay.ToString("0.000") : perDay.ToString("0.00")) + " / 天";
                }
            }

            /// <summary>
            /// Saving against the original price, empty unless the original is higher: 3000 against
            /// 1990 cents gives 省 ¥10.10, 3000 against 2000 gives 省 ¥10.
            /// </summary>
            public string SaveText
            {
                get
                {
                    if (OrigPriceCents is null || OrigPriceCents.Value <= PriceCents)
                    {
                        return "";
                    }

                    double save = (OrigPriceCents.Value - PriceCents) / 100.0;
                    return "省 ¥" + (save == Math.Floor(save) ? save.ToString("0") : save.ToString("0.00"));
                }
            }

            /// <summary>
            /// Avoids showing the duration twice: a plan named 1 年 whose DayText is also 1 年 shows
            /// only the name, while a name such as 年卡 becomes 年卡 · 1 年.
            /// </summary>
            public string Caption
            {
                get
                {
                    var w = Norm(DayText);
                    var n = Norm(Name);
                    return w == n ? Name : $"{Name} · {DayText}";
                }
            }

            /// <summary>
            /// Removes ASCII and full-width spaces, so 1年 and 1 年 compare as equal.
            /// </summary>
            private static string Norm(string? s) => string.IsNullOrEmpty(s) ? "" : s.Replace(" ", "").Replace("　", "").Trim();
        }

        /// <summary>
        /// Tab shown now; one of free, subscription or perpetual, matched against PlanVm.GroupKey.
        /// </summary>
        private string _activeTab = "subscription";
        /// <summary>
        /// Defaults for the perpetual contact card; FetchPlansAsync replaces each one with the
        /// server's value when that value is a non-blank string.
        /// </summary>
        private string _contactText = "永久授权请联系作者私聊";
        private string _contactEmail = "contact@vendor.example";
        private string _contactPhone = "13000000000";

        /// <summary>
        /// Expiry recorded before a payment, compared in PollAsync with the expiry after it;
        /// PrepayAsync resets it to MinValue for each new order.
        /// </summary>
        private DateTime _payExpiryBefore = DateTime.MinValue;

        /// <summary>
        /// One client shared by every request of every window instance, with a 20-second timeout
        /// per request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Sets up resources, UI, timers and event wiring; network loading only starts from the
        /// Loaded event. An initialTab other than the three known tab names is ignored and the
        /// subscription tab is used.
        /// </summary>
        public SubscriptionWindow(string server, string machineCode, string? sessionToken = null, string? initialTab = null)
        {
            // Must run before InitializeComponent: without a WPF Application object, XAML loading
            // needs Application.ResourceAssembly to find this assembly's resources.
            EnsureResourceAssembly();
            // On each activation after the first load, re-reads the shared session file and
            // refreshes status only when the token there differs from the held one, so a login or
            // logout done elsewhere appears when the user returns to the window.
            Activated += async (_, _) =>
            {
                try
                {
                    if (!_loadedOnce)
                    {
                        return;
                    }

                    if (SyncSessionFromDisk())
                    {
                        await RefreshDeviceAsync(Http);
                    }
                }
                catch
                {
                }
            };
            InitializeComponent();
            // Null inputs become empty strings, so later concatenation and URL escaping never see
            // null.
            _server = (server ?? "").TrimEnd('/');
            _machine = machineCode ?? "";
            _sessionToken = sessionToken ?? "";
            if (initialTab == "free" || initialTab == "subscription" || initialTab == "perpetual")
            {
                _activeTab = initialTab;
            }

            // Perks must exist before RenderStatus runs, because it recolours every TextBlock in
            // perksGrid.
            BuildPerks();
            LoadBrandLogo();
            FitToWorkArea();

            // The handler stops its own timer, which turns it into a one-shot delay that every
            // Start rearms.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _debounce.Tick += async (_, _) =>
            {
                _debounce!.Stop();
                await PrepayAsync();
            };

            // Same one-shot pattern; the condition is checked when the timer fires because a
            // manual prepay or a logout may have happened during the delay.
            _autoPrepay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _autoPrepay.Tick += async (_, _) =>
            {
                _autoPrepay!.Stop();
                if (string.IsNullOrEmpty(_outTradeNo) && !_busy && !string.IsNullOrEmpty(_sessionToken))
                {
                    await PrepayAsync();
                }
            };

            // The status bar width depends on the card's actual width, so it is recomputed
            // whenever the card is resized.
            cardStatus.SizeChanged += (_, _) => ApplyStatusBarWidth();
            Loaded += async (_, _) => await LoadAsync();
        }

        /// <summary>
        /// Fills the perks grid with fixed entries, clearing it first so repeated calls do not
        /// duplicate them.
        /// </summary>
        private void BuildPerks()
        {
            string[] perks =
            {
                "全部命令解锁",
                "云端机器人资源库",
                "详细说明文档资料",
                "功能定制优先体验",
                "远程许可 / 跨设备绑定",
                "工单优先技术支持",
            };
            perksGrid.Children.Clear();
            foreach (var p in perks)
            {
                perksGrid.Children.Add(new TextBlock
                {
                    Text = "✓  " + p,
                    FontSize = 11.5,
                    Foreground = (Brush)FindResource("Ink2"),
                    Margin = new Thickness(0, 0, 10, 7),
                });
            }
        }

        /// <summary>
        /// Assigns the resource assembly only when no Application exists and none is set yet; an
        /// exception from the setter is ignored.
        /// </summary>
        private static void EnsureResourceAssembly()
        {
            try
            {
                if (Application.Current is null && Application.ResourceAssembly is null)
                {
                    Application.ResourceAssembly = typeof(SubscriptionWindow).Assembly;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the first embedded resource whose name ends with wxpay_logo.png, ignoring case.
        /// OnLoad caching reads the whole stream during EndInit, so disposing the stream afterwards
        /// is fine, and Freeze makes the bitmap read-only. With no match the image stays unchanged.
        /// </summary>
        private void LoadBrandLogo()
        {
            try
            {
                var asm = typeof(SubscriptionWindow).Assembly;
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (name is null)
                    {
                        continue;
                    }

                    if (!name.EndsWith("wxpay_logo.png", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream is null)
                    {
                        continue;
                    }

                    var logo = new BitmapImage();
                    logo.BeginInit();
                    logo.StreamSource = stream;
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.EndInit();
                    logo.Freeze();
                    imgWxPay.Source = logo;
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shrinks the window to the work area minus 32 units, with caps that never drop below 720
        /// wide and 420 high: a 1080-high work area caps the height at 1048, a 400-high one still
        /// allows 420. It never enlarges the window.
        /// </summary>
        private void FitToWorkArea()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                double maxH = wa.Height - 32;
                double maxW = wa.Width - 32;
                if (maxH < 420)
                {
                    maxH = 420;
                }

                if (maxW < 720)
                {
                    maxW = 720;
                }

                if (Height > maxH)
                {
                    Height = maxH;
                }

                if (Width > maxW)
                {
                    Width = maxW;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Full reload: syncs the session, shows the skeleton, fetches plans, rebuilds the cards
        /// for the active tab, then fetches device status. Also the retry path from btnMain_Click
        /// and the reload after login, logout and referral changes.
        /// </summary>
        private async Task LoadAsync()
        {
            SyncSessionFromDisk();
            skeleton.Visibility = Visibility.Visible;
            root.Visibility = Visibility.Hidden;
            try
            {
                var list = await FetchPlansAsync(Http);
                // An empty list also covers a response whose plans were all dropped by the filter
                // in FetchPlansAsync.
                if (list is null || list.Count == 0)
                {
                    ShowFatal("套餐数据异常", "订阅服务返回的套餐列表无法解析。请确认服务已启动后点击「刷新状态」。");
                    return;
                }

                _plans.Clear();
                _plans.AddRange(list);
                BuildPlanCards();
                // SwitchTab chooses the initial plan, restoring the remembered one when it belongs
                // to this tab.
                SwitchTab(_activeTab);

                skeleton.Visibility = Visibility.Collapsed;
                root.Visibility = Visibility.Visible;

                // Status loads after the plan UI is visible, so a slow or failing status call does
                // not hide the plans.
                await RefreshDeviceAsync(Http);
            }
            catch (Exception ex)
            {
                // Any failure here, including a timeout or a plan field of the wrong type, ends in
                // the fatal card with the server address and the exception message.
                ShowFatal("无法连接订阅服务", $"{_server}\n\n{ex.Message}\n\n请确认订阅服务已启动后点击「刷新状态」。");
            }
            finally
            {
                // Runs on success and failure alike and turns on the Activated handler from now
                // on.
                _loadedOnce = true;
            }
        }

        /// <summary>
        /// Downloads plans and contact details. Returns null only when the root has no plans array;
        /// a plan field of the wrong JSON type throws, which LoadAsync shows as a connection
        /// failure.
        /// </summary>
        private async Task<List<PlanVm>?> FetchPlansAsync(HttpClient http)
        {
            var resp = await http.GetStringAsync(_server + "/api/v1/pay/plans");
            using var doc = JsonDocument.Parse(resp);
            if (!doc.RootElement.TryGetProperty("plans", out var plans) || plans.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            if (doc.RootElement.TryGetProperty("contact_text", out var ctxt)
                && ctxt.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(ctxt.GetString()))
            {
                _contactText = ctxt.GetString()!;
            }

            if (doc.RootElement.TryGetProperty("contact_email", out var ceml)
                && ceml.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(ceml.GetString()))
            {
                _contactEmail = ceml.GetString()!;
            }

            if (doc.RootElement.TryGetProperty("contact_phone", out var cphone)
                && cphone.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(cphone.GetString()))
            {
                _contactPhone = cphone.GetString()!;
            }

            var list = new List<PlanVm>();
            foreach (var p in plans.EnumerateArray())
            {
                var pv = new PlanVm
                {
                    Id = p.TryGetProperty("id", out var a) ? a.GetString() : null,
                    Name = p.TryGetProperty("name", out var b) ? b.GetString() : null,
                    Days = p.TryGetProperty("days", out var d) ? d.GetInt32() : 0,
                    PriceCents = p.TryGetProperty("price_cents", out var pc) ? pc.GetInt32() : 0,
                    OrigPriceCents = p.TryGetProperty("orig_price_cents", out var oc) && oc.ValueKind == JsonValueKind.Number ? oc.GetInt32() : (int?)null,
                    Tag = p.TryGetProperty("tag", out var tg) ? tg.GetString() : null,
                    Group = p.TryGetProperty("group", out var grp) && grp.ValueKind == JsonValueKind.String ? grp.GetString() : null,
                };
                // Keeps only plans with a non-blank id and name and positive days and price;
                // others are dropped silently, so the result can be empty.
                if (!string.IsNullOrWhiteSpace(pv.Id) && !string.IsNullOrWhiteSpace(pv.Name) && pv.Days > 0 && pv.PriceCents > 0)
                {
                    list.Add(pv);
                }
            }

            return list;
        }

        /// <summary>
        /// Fetches device status by machine code, renders the status card and account row, then
        /// redraws the current tab's pay area, the footer time, the referral badge and the invoice
        /// button. A failed or unparsable status request shows the connection-error state instead
        /// of throwing.
        /// </summary>
        private async Task RefreshDeviceAsync(HttpClient http)
        {
            string nick = "";
            string avatar = "";
            long expUnix = 0;
            try
            {
                // Status is looked up by machine code only; the session token is not sent with
                // this request.
                var resp = await http.GetStringAsync(_server + "/api/v1/device/status?machine_code=" + Uri.EscapeDataString(_machine));
                using var doc = JsonDocument.Parse(resp);
                if (doc.RootElement.TryGetProperty("payload", out var p))
                {
                    if (p.TryGetProperty("bound_nickname", out var n))
                    {
                        nick = n.GetString() ?? "";
                    }

                    if (p.TryGetProperty("avatar", out var av) && av.ValueKind == JsonValueKind.String)
                    {
                        avatar = av.GetString() ?? "";
                    }

                    if (p.TryGetProperty("expires_at", out var e))
                    {
                        expUnix = e.GetInt64();
                    }

                    string planName = p.TryGetProperty("plan_name", out var pn) ? (pn.GetString() ?? "") : "";
                    string sub = p.TryGetProperty("sub_status", out var s) ? (s.GetString() ?? "") : "";
                    string dev = p.TryGetProperty("device_status", out var d) ? (d.GetString() ?? "") : "";
                    string scope = p.TryGetProperty("sub_scope", out var sc) ? (sc.GetString() ?? "") : "";
                    string sessionState = p.TryGetProperty("session_state", out var ss) ? (ss.GetString() ?? "") : "";
                    RenderStatus(sub, dev, planName, expUnix, false, scope);
                    // no_session or evicted means the server holds no valid session for this
                    // machine, so nickname and avatar are blanked and the row shows the token-only
                    // or logged-out text instead of a stale identity.
                    bool sessionInvalid = string.Equals(sessionState, "no_session", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(sessionState, "evicted", StringComparison.OrdinalIgnoreCase);
                    RenderAccount(sessionInvalid ? "" : nick, expUnix, sessionInvalid ? "" : avatar);
                }
                else
                {
                    // A response without a payload is shown as not subscribed, not as a network
                    // error.
                    RenderStatus("", "", "", 0);
                    RenderAccount(nick, expUnix, avatar);
                }
            }
            catch
            {
                // Values read before the failure are reused for the account row; when the request
                // itself failed they are still empty and zero.
                RenderStatus("", "", "", 0, true);
                RenderAccount(nick, expUnix, avatar);
            }

            // Redraws the free or empty-tab pay area because RenderStatus may just have set the
            // main button caption and enabled it.
            if (_activeTab == "free")
            {
                ShowFreeTab();
            }
            else if (PlansForTab(_activeTab).Count == 0)
            {
                ShowEmptyTab(_activeTab);
            }

            txtFoot.Text = "上次刷新 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            await RefreshReferralBadgeAsync(http);
            await RefreshInvoiceEntryAsync(http);
        }

        /// <summary>
        /// Shows the separate invoice button only when the logged-in user has at least one order in
        /// the invoice list and the main button is not already acting as the invoice button.
        /// Without a token the request is skipped and the button is hidden.
        /// </summary>
        private async Task RefreshInvoiceEntryAsync(HttpClient http)
        {
            bool hasPaid = false;
            try
            {
                if (!string.IsNullOrEmpty(_sessionToken))
                {
                    var resp = await http.GetStringAsync(_server + "/api/v1/invoice/orders?token=" + Uri.EscapeDataString(_sessionToken));
                    using var doc = JsonDocument.Parse(resp);
                    if (doc.RootElement.TryGetProperty("orders", out var arr)
                        && arr.ValueKind == JsonValueKind.Array
                        && arr.GetArrayLength() > 0)
                    {
                        hasPaid = true;
                    }
                }
            }
            catch { }
            _hasPaidOrders = hasPaid;
            try
            {
                bool mainIsInvoice = IsMainButtonInvoice();
                btnInvoice.Visibility = (hasPaid && !mainIsInvoice) ? Visibility.Visible : Visibility.Collapsed;
                // Drops the invoice tooltip that PrepayAsync sets, once the main button no longer
                // has the invoice caption.
                if (!mainIsInvoice)
                {
                    btnMain.ToolTip = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates the referral badge; without a token or server it returns and keeps the old text.
        /// Missing fields default to 5 days and 0 invites; 2 invites and 5 days give the text with
        /// 已邀 2 人 · 各得 5 天, and a user who used a code but invited nobody gets the short text.
        /// </summary>
        private async Task RefreshReferralBadgeAsync(HttpClient http)
        {
            if (string.IsNullOrEmpty(_sessionToken) || string.IsNullOrEmpty(_server))
            {
                return;
            }
            try
            {
                var resp = await http.GetStringAsync(_server + "/api/v1/referral/me?token=" + Uri.EscapeDataString(_sessionToken));
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                int days = root.TryGetProperty("inviter_days", out var idy) ? idy.GetInt32() : 5;
                int invited = root.TryGetProperty("invited", out var idv) ? idv.GetInt32() : 0;
                bool usedCode = root.TryGetProperty("used_code", out var uc) && uc.ValueKind == JsonValueKind.True;
                txtBadgeReferral.Text = invited > 0
                    ? $"🎁 星火计划 · 已邀 {invited} 人 · 各得 {days} 天"
                    : usedCode ? "🎁 星火计划" : $"🎁 星火计划 · 各得 {days} 天";
            }
            catch { }
        }

        /// <summary>
        /// Logged in means both a token and a nickname: a token without a nickname shows a generic
        /// WeChat-user label, no token shows the not-logged-in label. The letter avatar is the
        /// nickname's first character.
        /// </summary>
        private void RenderAccount(string? nick, long expUnix, string? avatar = null)
        {
            bool hasToken = !string.IsNullOrEmpty(_sessionToken);
            bool hasNick = !string.IsNullOrWhiteSpace(nick);
            bool loggedIn = hasToken && hasNick;
            txtUser.Text = loggedIn ? nick! : (hasToken ? "微信用户" : "未登录微信账号");
            txtAvatar.Text = loggedIn ? nick!.Substring(0, 1) : (hasToken ? "微" : "?");
            try
            {
                // With no token but a known nickname, the tooltip says this machine was bound to
                // that account before and can be restored by scanning again.
                txtUser.ToolTip = (!hasToken && hasNick) ? "本机绑定过微信账号：" + nick + "（当前未登录，重新扫码即可恢复本机订阅）" : null;
            }
            catch
            {
            }
            try
            {
                // Avatar source order: the server's URL, then the one stored in the shared session
                // file. Any image failure, such as a relative or malformed URL, falls back to the
                // letter avatar.
                var url = avatar;
                if (loggedIn && string.IsNullOrEmpty(url))
                {
                    url = LoadAvatarFromSession();
                }

                if (loggedIn && !string.IsNullOrEmpty(url))
                {
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                    bi.UriSource = new Uri(url, UriKind.Absolute);
                    bi.EndInit();
                    imgAvatar.Source = bi;
                    imgAvatar.Visibility = Visibility.Visible;
                    txtAvatar.Visibility = Visibility.Collapsed;
                }
                else
                {
                    imgAvatar.Source = null;
                    imgAvatar.Visibility = Visibility.Collapsed;
                    txtAvatar.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                imgAvatar.Source = null;
                imgAvatar.Visibility = Visibility.Collapsed;
                txtAvatar.Visibility = Visibility.Visible;
            }
            txtAvatar.Foreground = loggedIn ? (Brush)FindResource("Orange") : (Brush)FindResource("Ink3");

            // The expiry date is appended only for a positive timestamp, worded as a plain expiry
            // with a token and as a local-machine expiry without one.
            txtMachine.Text = $"机器码 {_machine}" + (expUnix > 0 ? " · " + (hasToken ? "到期 " : "本机到期 ") + DateTimeOffset.FromUnixTimeSeconds(expUnix).ToLocalTime().ToString("yyyy-MM-dd") : "");
            try
            {
                btnRelogin.Visibility = Visibility.Collapsed;
                btnUnbind.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders the status card, top badge, perks lock state and main button caption. Checks run
        /// in this order: disabled device or revoked subscription, active and unexpired, active but
        /// expired (split at a 7-day grace period), then not subscribed or network error.
        /// </summary>
        private void RenderStatus(string subStatus, string devStatus, string planName, long expUnix, bool netError = false, string subScope = "")
        {
            // A zero timestamp becomes MinValue, so an active status without an expiry falls into
            // the expired branch.
            var exp = expUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime : DateTime.MinValue;
            bool active = subStatus == "active" && exp > DateTime.UtcNow;
            string big, sub, left, right, badge;
            double ratio = 0;
            bool showBar = false;
            System.Windows.Media.Color c1, c2;

            if (devStatus == "disabled" || subStatus == "revoked")
            {
                c1 = System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B);
                c2 = System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B);
                big = "⛔ 订阅已被停用";
                sub = devStatus == "disabled" ? "本机已被管理员停用，请联系客服" : "订阅已被吊销，请联系客服";
                badge = "已停用";
                left = "状态";
                right = "无法使用";
            }
            else if (active)
            {
                c1 = System.Windows.Media.Color.FromRgb(0x11, 0x11, 0x11);
                c2 = System.Windows.Media.Color.FromRgb(0x11, 0x11, 0x11);
                // Remaining time is shown in whole days from one day up, otherwise in whole hours:
                // 0.5 days left shows 12 小时.
                var remaining = exp - DateTime.UtcNow;
                big = "✅ 订阅有效";
                // Device scope says the licence stays with this machine; user scope, or any held
                // token when the scope is not device, says it follows the account.
                var scopeNote = subScope == "device"
                    ? " · 本机授权（设备维度 · 退出微信不影响）"
                    : (subScope == "user" || !string.IsNullOrEmpty(_sessionToken) ? " · 订阅跟随微信账号" : "");
                sub = $"有效期至 {exp.ToLocalTime():yyyy-MM-dd} · 剩余 {(remaining.TotalDays >= 1 ? ((int)remaining.TotalDays) + " 天" : ((int)remaining.TotalHours) + " 小时")}" + scopeNote;
                badge = string.IsNullOrWhiteSpace(planName) ? "已订阅" : planName;
                left = "到期 " + exp.ToLocalTime().ToString("yyyy-MM-dd");
                right = "剩余 " + (remaining.TotalDays >= 1 ? ((int)remaining.TotalDays) + " 天" : ((int)remaining.TotalHours) + " 小时");
                // The bar fills as expiry nears: 73 days left gives 1 - 73/365 = 0.8, while a year
                // or more gives 0, which ApplyStatusBarWidth still draws 2 units wide.
                ratio = remaining.TotalDays >= 365 ? 0 : (1 - (remaining.TotalDays / 365.0));
                showBar = true;
            }
            else if (subStatus == "active")
            {
                // Days past expiry; 7 or fewer count as grace. 3 days over shows grace until
                // expiry plus 7 days, 8 days over shows the expired state; both show a full bar.
                var over = DateTime.UtcNow - exp;
                bool grace = over.TotalDays <= 7;
                c1 = grace ? System.Windows.Media.Color.FromRgb(0x6B, 0x6B, 0x6B) : System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B);
                c2 = grace ? System.Windows.Media.Color.FromRgb(0x6B, 0x6B, 0x6B) : System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B);
                big = grace ? "⏳ 订阅已到期 " + ((int)over.TotalDays) + " 天" : "⛔ 订阅已过期";
                sub = grace ? "处于 7 天宽限期内，功能暂可正常使用，请尽快续费" : "已到期 " + ((int)over.TotalDays) + " 天，超过 7 天宽限期 · 续费后立即恢复";
                badge = string.IsNullOrWhiteSpace(planName) ? "—" : planName;
                left = "到期 " + exp.ToLocalTime().ToString("yyyy-MM-dd");
                right = grace ? "宽限至 " + exp.AddDays(7).ToLocalTime().ToString("yyyy-MM-dd") : "已超期 " + ((int)over.TotalDays) + " 天";
                ratio = 1;
                showBar = true;
            }
            else
            {
                c1 = System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);
                c2 = System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);
                big = netError ? "⚠ 无法连接订阅服务" : "○ 未开通订阅";
                sub = netError ? "请检查网络或服务地址后点击「刷新状态」" : "开通后即可使用在线版全部功能（远程许可、云端资源库、工艺指令集）";
                badge = "—";
                left = netError ? "服务地址" : "尚未开通";
                right = netError ? _server : "到期 —";
            }

            stGradA.Color = c1;
            stGradB.Color = c2;
            txtStBig.Text = big;
            txtStPlan.Text = badge;
            txtStSub.Text = sub;
            txtStLeft.Text = left;
            txtStRight.Text = right;
            barStatus.Visibility = showBar ? Visibility.Visible : Visibility.Hidden;
            if (barTrack != null)
            {
                barTrack.Visibility = showBar ? Visibility.Visible : Visibility.Hidden;
            }

            // Clamped to 0..1 and kept for ApplyStatusBarWidth, which reruns on every card resize.
            _statusRatio = showBar ? Math.Min(1, Math.Max(0, ratio)) : 0;
            ApplyStatusBarWidth();

            if (active)
            {
                SetBadge("✅ 订阅有效", "#EAF7EE", "#2F9E44");
            }
            else if (devStatus == "disabled" || subStatus == "revoked")
            {
                SetBadge("⛔ 已停用", "#FDECEA", "#C0392B");
            }
            else if (subStatus == "active")
            {
                SetBadge("⏳ 宽限期", "#FFF4E5", "#C25E12");
            }
            else
            {
                SetBadge(netError ? "连接失败" : "○ 未开通", "#FFF4E5", "#C25E12");
            }

            // Perks show as locked in every state except an active, unexpired subscription, so the
            // grace period also shows them locked.
            bool locked = !active;
            txtPerksTitle.Text = locked ? "订阅包含（未解锁）" : "订阅包含";
            foreach (var ch in perksGrid.Children)
            {
                if (ch is TextBlock tb)
                {
                    tb.Foreground = (Brush)FindResource(locked ? "Ink3" : "Ink2");
                }
            }

            // The caption is left alone while a prepay request or a payment poll runs, so status
            // refreshes do not replace the generating or invoice caption.
            if (!_busy && (_pollTimer is null || !_pollTimer.IsEnabled))
            {
                btnMain.Content = active ? "立即续费" : "立即开通";
                btnMain.IsEnabled = true;
            }
        }

        /// <summary>
        /// Colours are hex strings converted with BrushConverter; only literal colour strings are
        /// passed here.
        /// </summary>
        private void SetBadge(string text, string bg, string fg)
        {
            txtBadge.Text = text;
            badgeStatus.Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(bg)!;
            txtBadge.Foreground = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fg)!;
        }

        private double _statusRatio;

        /// <summary>
        /// Bar width is (card width - 32) × ratio, at least 2. Before layout the card width is 0,
        /// so 576 is assumed: ratio 0.5 then gives (576 - 32) × 0.5 = 272.
        /// </summary>
        private void ApplyStatusBarWidth()
        {
            if (barStatus is null)
            {
                return;
            }

            double w = cardStatus.ActualWidth;
            if (w <= 0)
            {
                w = 600 - 24;
            }

            w -= 32;
            if (w < 4)
            {
                w = 4;
            }

            barStatus.Width = Math.Max(2, w * _statusRatio);
        }

        /// <summary>
        /// Shows an error in the status card and notice bar in place of the skeleton. The main
        /// button becomes a retry button, which works because btnMain_Click reloads while no plans
        /// are loaded.
        /// </summary>
        private void ShowFatal(string title, string detail)
        {
            skeleton.Visibility = Visibility.Collapsed;
            root.Visibility = Visibility.Visible;
            txtStBig.Text = "⚠ " + title;
            stGradA.Color = System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);
            stGradB.Color = System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);
            txtStPlan.Text = "—";
            txtStSub.Text = detail.Replace("\n", " ");
            txtStLeft.Text = "服务地址";
            txtStRight.Text = _server;
            barStatus.Visibility = Visibility.Hidden;
            if (barTrack != null)
            {
                barTrack.Visibility = Visibility.Hidden;
            }

            SetBadge("连接失败", "#FDECEA", "#C0392B");
            txtAmount.Text = "—";
            txtAmountCap.Text = "暂不可用";
            btnMain.Content = "重试连接";
            btnMain.IsEnabled = true;
            txtPlanHint.Text = "套餐列表不可用";
            SetNotice(NoticeKind.Err, "⚠", detail.Replace("\n", " "));
        }

        /// <summary>
        /// Rebuilds the card row from scratch for the active tab; the selection highlight is gone
        /// until SelectPlan runs again.
        /// </summary>
        private void BuildPlanCards()
        {
            planPanel.Children.Clear();
            foreach (var p in PlansForTab(_activeTab))
            {
                planPanel.Children.Add(CreatePlanCard(p));
            }
        }

        private List<PlanVm> PlansForTab(string tab)
        {
            var list = new List<PlanVm>();
            foreach (var p in _plans)
            {
                if (p.GroupKey == tab)
                {
                    list.Add(p);
                }
            }

            return list;
        }

        /// <summary>
        /// Updates the tab buttons, rebuilds the cards, then shows the free layout, selects a plan
        /// or shows the empty-tab layout, and finally updates the arrows. Arrows and the perpetual
        /// contact card are hidden first so none remain from the previous tab.
        /// </summary>
        private void SwitchTab(string tab)
        {
            _activeTab = tab;
            UpdateTabVisuals();

            bool free = tab == "free";
            planScroll.Visibility = free ? Visibility.Collapsed : Visibility.Visible;
            if (cardPerpetualContact != null)
            {
                cardPerpetualContact.Visibility = Visibility.Collapsed;
            }

            btnArrL.Visibility = Visibility.Collapsed;
            btnArrR.Visibility = Visibility.Collapsed;
            cardFreeInfo.Visibility = free ? Visibility.Visible : Visibility.Collapsed;

            BuildPlanCards();
            if (!free)
            {
                planScroll.ScrollToHorizontalOffset(0);
            }

            // This forces layout now, so that ScrollableWidth is up to date before
            // RefreshArrows decides whether the arrows are needed.
            planPanel.UpdateLayout();

            var tabPlans = PlansForTab(tab);
            if (free)
            {
                ShowFreeTab();
            }
            else if (tabPlans.Count > 0)
            {
                RestorePayControls();
                LoadLastPlan(out string? lastPlan, out string? lastTab);
                // Saved tab equals this tab: use its saved plan id. No saved tab: try the saved id
                // on this tab. Another tab saved: use this tab's first plan. An id no longer
                // listed also ends with the first plan.
                var remembered = !string.IsNullOrEmpty(lastTab) && lastTab == tab
                    ? tabPlans.Find(x => x.Id == lastPlan)
                    : null;
                if (remembered is null && string.IsNullOrEmpty(lastTab))
                {
                    remembered = tabPlans.Find(x => x.Id == lastPlan);
                }

                var preferred = remembered ?? tabPlans[0];
                // Silent selection: nothing is saved and the debounce timer is not started, but
                // the automatic prepay timer still starts when a token is held.
                SelectPlan(preferred.Id, true);
                // Without a token the QR area is masked with a login prompt instead of a code.
                if (string.IsNullOrEmpty(_sessionToken))
                {
                    ShowQrMask("🔒", "请先登录微信账号", "登录后自动生成支付二维码（订阅跟随账号）");
                }
            }
            else
            {
                ShowEmptyTab(tab);
            }

            txtPlanHint.Text = tab == "free" ? "免费指令无需会员" : (tabPlans.Count > 0 ? "价格由服务端下发" : "暂无可在线购买的套餐");
            RefreshArrows();
        }

        /// <summary>
        /// Styles each tab button as selected or not by comparing its key with _activeTab.
        /// </summary>
        private void UpdateTabVisuals()
        {
            void Apply(Button b, string tab)
            {
                bool sel = _activeTab == tab;
                b.Background = sel ? Brushes.White : Brushes.Transparent;
                b.BorderBrush = sel ? (Brush)FindResource("Line2") : Brushes.Transparent;
                b.Foreground = (Brush)FindResource(sel ? "Ink" : "Ink3");
                b.FontWeight = sel ? FontWeights.Bold : FontWeights.Normal;
            }

            Apply(tabFree, "free");
            Apply(tabSub, "subscription");
            Apply(tabForever, "perpetual");
        }

        private void tabFree_Click(object sender, RoutedEventArgs e) => SwitchTab("free");
        private void tabSub_Click(object sender, RoutedEventArgs e) => SwitchTab("subscription");
        private void tabForever_Click(object sender, RoutedEventArgs e) => SwitchTab("perpetual");

        /// <summary>
        /// Restores the pay area captions, which the free and empty layouts replace and disable.
        /// </summary>
        private void RestorePayControls()
        {
            btnMain.IsEnabled = true;
            btnMain.Content = "生成支付二维码";
            txtPayHint.Text = "支付后订阅立即生效";
            txtQrHint.Text = "选择左侧套餐\n生成微信支付二维码";
        }

        /// <summary>
        /// async void because it is called from synchronous code. It drops the selection and any
        /// open order and stops polling before showing the free layout, then loads the free module
        /// list once per window.
        /// </summary>
        private async void ShowFreeTab()
        {
            _selectedPlanId = null;
            _outTradeNo = null;
            try
            {
                _pollTimer?.Stop();
            }
            catch
            {
            }

            HideQr();
            qrMask.Visibility = Visibility.Collapsed;
            txtQrHint.Text = "免费版无需支付\n切到「订阅版」开通会员";
            txtQrHint.Visibility = Visibility.Visible;
            txtAmount.Text = "免费";
            txtAmountCap.Text = "无需购买 · 联网即可使用";
            btnMain.IsEnabled = false;
            btnMain.Content = "免费版无需购买";
            txtPayHint.Text = "免费指令无需会员，联网就能用";

            await LoadFreeCatalogAsync();
        }

        /// <summary>
        /// Copies the shown contact text; clipboard access can fail while another process holds the
        /// clipboard, and that case is reported in the notice bar.
        /// </summary>
        private void btnCopyEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Clipboard.SetText(txtContactEmail.Text);
                SetNotice(NoticeKind.Info, "📋", "邮箱已复制：" + txtContactEmail.Text);
            }
            catch
            {
                SetNotice(NoticeKind.Err, "⚠", "复制失败，请手动选择文本复制");
            }
        }

        private void btnCopyPhone_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Clipboard.SetText(txtContactPhone.Text);
                SetNotice(NoticeKind.Info, "📋", "微信号已复制：" + txtContactPhone.Text);
            }
            catch
            {
                SetNotice(NoticeKind.Err, "⚠", "复制失败，请手动选择文本复制");
            }
        }

        /// <summary>
        /// Layout for a tab with no purchasable plans. On the perpetual tab it fills and shows the
        /// contact card with the values from the plans response, or the defaults.
        /// </summary>
        private void ShowEmptyTab(string tab)
        {
            _selectedPlanId = null;
            txtAmount.Text = "—";
            txtAmountCap.Text = tab == "perpetual" ? "永久套餐暂未开放" : "暂无套餐";
            HideQr();
            if (tab == "perpetual")
            {
                txtContactEmail.Text = _contactEmail;
                txtContactPhone.Text = _contactPhone;
                cardPerpetualContact.Visibility = Visibility.Visible;
                txtQrHint.Text = "永久授权请联系作者\n（右侧扫码仅用于订阅版套餐）";
            }
            else
            {
                txtQrHint.Text = "暂无可购买的套餐";
            }

            txtQrHint.Visibility = Visibility.Visible;
            btnMain.IsEnabled = false;
            btnMain.Content = "暂不可购买";
            txtPayHint.Text = "可点击下方「访问官网」了解详情";
        }

        /// <summary>
        /// Loads module counts and free module names. Counts missing from the response stay 0 and
        /// missing or empty names are skipped; any failure replaces the texts with a generic
        /// explanation.
        /// </summary>
        private async Task LoadFreeCatalogAsync()
        {
            if (_freeCatalogLoaded)
            {
                return;
            }

            _freeCatalogLoaded = true;
            try
            {
                var resp = await Http.GetStringAsync(_server + "/api/v1/modules/catalog");
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                int free = 0, std = 0, prem = 0;
                if (root.TryGetProperty("counts", out var cnt))
                {
                    if (cnt.TryGetProperty("free", out var a))
                    {
                        free = a.GetInt32();
                    }

                    if (cnt.TryGetProperty("standard", out var b))
                    {
                        std = b.GetInt32();
                    }

                    if (cnt.TryGetProperty("premium", out var c))
                    {
                        prem = c.GetInt32();
                    }
                }

                txtFreeTitle.Text = $"免费版：{free} 个指令无需会员";
                txtFreeSub.Text = $"联网即可使用，不校验订阅。另有 {std} 个收费指令（标准会员）与 {prem} 个高级功能（高级会员）。";
                freeList.Children.Clear();
                if (root.TryGetProperty("free", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in arr.EnumerateArray())
                    {
                        var name = m.TryGetProperty("name", out var n2) ? n2.GetString() : null;
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        var chip = new System.Windows.Controls.Border
                        {
                            CornerRadius = new CornerRadius(6),
                            Background = (Brush)FindResource("Cream"),
                            Padding = new Thickness(8, 3, 8, 3),
                            Margin = new Thickness(0, 0, 6, 6),
                            Child = new TextBlock
                            {
                                Text = name,
                                FontSize = 11.5,
                                Foreground = (Brush)FindResource("Ink2"),
                            },
                        };
                        freeList.Children.Add(chip);
                    }
                }
            }
            catch
            {
                txtFreeTitle.Text = "免费版：无需会员，联网即可使用";
                txtFreeSub.Text = "免费指令不需要订阅；收费指令需标准会员，高级功能需高级会员。";
            }
        }

        /// <summary>
        /// Shows each arrow only when the row overflows and there is room to scroll that way, with
        /// a 1-unit tolerance for rounding. Skipped while the row is hidden on the free tab.
        /// </summary>
        private void RefreshArrows()
        {
            try
            {
                if (planScroll.Visibility != Visibility.Visible)
                {
                    return;
                }

                bool need = planScroll.ScrollableWidth > 1;
                btnArrL.Visibility = need && planScroll.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
                btnArrR.Visibility = need && planScroll.HorizontalOffset < planScroll.ScrollableWidth - 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a card as nested elements: an outer Border tagged with the plan id, holding a
        /// Grid with the card Border tagged card, a tick Border tagged tick and, for plans with a
        /// tag, a badge tagged badge. SelectPlan finds these parts by the same tag strings, so both
        /// places must match.
        /// </summary>
        private Border CreatePlanCard(PlanVm p)
        {
            var card = new Border
            {
                Width = CardW,
                Height = CardH,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(2),
                BorderBrush = (Brush)FindResource("Line2"),
                Background = Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = "card",
                VerticalAlignment = VerticalAlignment.Bottom,
            };

            // Same whole-or-two-decimals rule as PlanVm.Yuan but without the currency sign, which
            // is drawn separately at a smaller size.
            var priceWhole = p.PriceCents % 100 == 0 ? (p.PriceCents / 100).ToString() : (p.PriceCents / 100.0).ToString("0.00");
            var inner = new StackPanel { Margin = new Thickness(8, 10, 8, 8) };
            inner.Children.Add(new TextBlock
            {
                Text = p.Name,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Ink"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });

            var priceRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0),
            };
            priceRow.Children.Add(new TextBlock
            {
                Text = "¥",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Ink"),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 4),
            });
            priceRow.Children.Add(new TextBlock
            {
                Text = priceWhole,
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Ink"),
            });
            inner.Children.Add(priceRow);

            // A single space keeps the line height when there is no original price, so all cards
            // keep the same layout.
            inner.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(p.OrigPriceText) ? " " : p.OrigPriceText,
                FontSize = 11,
                Foreground = (Brush)FindResource("Ink3"),
                TextDecorations = string.IsNullOrEmpty(p.OrigPriceText) ? null : TextDecorations.Strikethrough,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0),
            });

            var subParts = new List<string> { p.DayText };
            if (!string.IsNullOrEmpty(p.SaveText))
            {
                subParts.Add(p.SaveText);
            }

            inner.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", subParts),
                FontSize = 11,
                Foreground = (Brush)FindResource("Ink2"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });

            if (!string.IsNullOrEmpty(p.PerDayText))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = p.PerDayText,
                    FontSize = 10,
                    Foreground = (Brush)FindResource("Ink3"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                });
            }

            card.Child = inner;

            var wrap = new Grid();
            wrap.Children.Add(card);

            var tick = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = (Brush)FindResource("Orange"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                Tag = "tick",
                Child = new TextBlock
                {
                    Text = "✓",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
            };
            wrap.Children.Add(tick);

            if (!string.IsNullOrWhiteSpace(p.Tag))
            {
                wrap.Children.Add(new Border
                {
                    Tag = "badge",
                    Background = (Brush)FindResource("Orange"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 2, 8, 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, -4, 0),
                    Child = new TextBlock
                    {
                        Text = p.Tag,
                        FontSize = 10,
                        Foreground = Brushes.White,
                    },
                });
            }

            // The outer box is 12 units taller than the card, which sits at its bottom; this
            // leaves room at the top for the badge, which also overhangs the right edge by 4
            // units.
            var outer = new Border
            {
                Width = CardW,
                Height = CardH + 12,
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, CardGap, 0),
                Child = wrap,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = p.Id,
            };
            // Copied to a local so the handler selects this card's plan; e.Handled stops the click
            // from bubbling further.
            string pid = p.Id;
            outer.MouseLeftButtonUp += (_, e) =>
            {
                SelectPlan(pid, false);
                e.Handled = true;
            };
            return outer;
        }

        /// <summary>
        /// Highlights a plan and updates the amount area. Silent calls come from SwitchTab; clicks
        /// are non-silent and also save the choice, hide any shown QR code and restart the debounce
        /// timer, so an order follows 300 ms after the last click.
        /// </summary>
        private void SelectPlan(string planId, bool silent)
        {
            _selectedPlanId = planId;
            if (!silent)
            {
                SaveLastPlan(planId, _activeTab);
            }
            // An unknown id still becomes the selected id but changes nothing on screen;
            // PrepayAsync then finds no plan and returns.
            var p = _plans.Find(x => x.Id == planId);
            if (p is null)
            {
                return;
            }

            foreach (var child in planPanel.Children)
            {
                if (child is not Border outer)
                {
                    continue;
                }

                if (outer.Child is not Grid g)
                {
                    continue;
                }

                bool sel = (string)outer.Tag == planId;
                foreach (var ch in g.Children)
                {
                    if (ch is not Border b)
                    {
                        continue;
                    }

                    var tag = b.Tag as string;
                    if (tag == "tick")
                    {
                        b.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else if (tag == "card")
                    {
                        b.BorderBrush = (Brush)FindResource(sel ? "Orange" : "Line2");
                        b.Background = sel ? (Brush)FindResource("SelBg") : Brushes.White;
                    }
                }
            }

            txtAmount.Text = p.PriceText;
            txtAmountCap.Text = p.Caption;

            // Only when logged in with no open order; restarting means the 700 ms delay counts
            // from this selection.
            if (!string.IsNullOrEmpty(_sessionToken) && string.IsNullOrEmpty(_outTradeNo))
            {
                try
                {
                    _autoPrepay!.Stop();
                    _autoPrepay!.Start();
                }
                catch
                {
                }
            }

            if (silent)
            {
                txtPayHint.Text = "支付后订阅立即生效";
            }
            else
            {
                txtPayHint.Text = "正在生成支付二维码…";
                HideQr();
                _debounce!.Stop();
                _debounce!.Start();
            }
        }

        /// <summary>
        /// Acts as the invoice button once an order exists, retries loading while no plans are
        /// loaded, and otherwise creates an order unless one is already being polled.
        /// </summary>
        private async void btnMain_Click(object sender, RoutedEventArgs e)
        {
            if (IsMainButtonInvoice())
            {
                OpenInvoiceWindow();
                return;
            }
            if (_plans.Count == 0)
            {
                await LoadAsync();
                return;
            }

            if (string.IsNullOrEmpty(_selectedPlanId))
            {
                return;
            }

            _debounce!.Stop();
            if (!string.IsNullOrEmpty(_outTradeNo) && _pollTimer is not null && _pollTimer.IsEnabled)
            {
                txtPayHint.Text = "请用微信「扫一扫」完成支付";
                SetNotice(NoticeKind.Info, "📱", "订单已创建，请扫描二维码完成支付。");
                return;
            }

            await PrepayAsync();
        }

        /// <summary>
        /// Creates an order for the selected plan and shows its QR code; the session token goes
        /// into the body only when present. On success it stores the order number, shows the QR
        /// image, turns the main button into the invoice button and starts polling. HTTP errors, a
        /// missing order number and exceptions each end with an error mask and a regenerate
        /// caption, and _busy is cleared in every case.
        /// </summary>
        private async Task PrepayAsync()
        {
            var plan = _plans.Find(x => x.Id == _selectedPlanId);
            // Returns when no plan is selected or another request is running, so overlapping timer
            // and click calls send at most one request at a time.
            if (plan is null || _busy)
            {
                return;
            }

            _busy = true;
            btnMain.IsEnabled = false;
            btnMain.Content = "生成中…";
            _payExpiryBefore = DateTime.MinValue;
            ShowQrMask("…", "正在生成二维码", "正在向微信下单，请稍候");

            try
            {
                object body = string.IsNullOrEmpty(_sessionToken)
                    ? new { machine_code = _machine, plan_id = plan.Id }
                    : new { machine_code = _machine, plan_id = plan.Id, session_token = _sessionToken };
                var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                var resp = await Http.PostAsync(_server + "/api/v1/pay/prepay", content);
                string respBody = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    string detail = DescribePrepayError((int)resp.StatusCode, respBody);
                    ShowQrMask("⚠", "下单失败", detail);
                    SetNotice(NoticeKind.Err, "⛔", "下单失败：" + detail);
                    btnMain.Content = "重新生成二维码";
                    btnMain.IsEnabled = true;
                    return;
                }

                using (var doc = JsonDocument.Parse(respBody))
                {
                    _outTradeNo = doc.RootElement.TryGetProperty("out_trade_no", out var o) ? o.GetString() : null;
                    if (string.IsNullOrEmpty(_outTradeNo))
                    {
                        ShowQrMask("⚠", "下单失败", "响应缺少订单号");
                        btnMain.Content = "重新生成二维码";
                        btnMain.IsEnabled = true;
                        return;
                    }

                    // The ticks value makes every QR URL unique, so a cached image of an earlier
                    // order is never reused.
                    var pngBytes = await Http.GetByteArrayAsync(_server + "/api/v1/pay/qr?out_trade_no=" + Uri.EscapeDataString(_outTradeNo) + "&t=" + DateTime.Now.Ticks);
                    var bi = new BitmapImage();
                    // OnLoad caching decodes the whole stream during EndInit, so the MemoryStream
                    // can be disposed right after.
                    using (var ms = new MemoryStream(pngBytes))
                    {
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                    }

                    bi.Freeze();
                    imgQr.Source = bi;
                    imgQr.Visibility = Visibility.Visible;
                    txtQrHint.Visibility = Visibility.Collapsed;
                    qrMask.Visibility = Visibility.Collapsed;
                    txtPayHint.Text = "请用微信「扫一扫」完成支付";
                    // IsMainButtonInvoice checks for this exact caption, so from here the main
                    // button opens the invoice flow until another caption replaces it.
                    btnMain.Content = "发票开具";
                    btnMain.IsEnabled = true;
                    btnInvoice.Visibility = Visibility.Collapsed;
                    btnMain.ToolTip = "查看/申请本人历史已付订单的发票";
                    btnBrowser.Visibility = Visibility.Visible;
                    SetNotice(NoticeKind.Info, "📱", "订单已创建（" + plan.Name + " · " + plan.PriceText + "）。请用微信扫描右侧二维码，支付成功后自动到账。");
                    _polls = 0;
                    StartPolling();
                }
            }
            catch (Exception ex)
            {
                ShowQrMask("⚠", "下单异常", ex.Message);
                SetNotice(NoticeKind.Err, "⛔", "下单异常：" + ex.Message);
                btnMain.Content = "重新生成二维码";
                btnMain.IsEnabled = true;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Stops the previous timer before replacing it, so at most one poll timer ticks at a time,
        /// every 2 seconds.
        /// </summary>
        private void StartPolling()
        {
            _pollTimer?.Stop();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _pollTimer.Tick += async (_, _) => await PollAsync();
            _pollTimer.Start();
        }

        /// <summary>
        /// Polls the order status. Once more than 150 ticks have run, about 5 minutes at 2 seconds
        /// each, it stops and masks the QR code. closed stops with a warning; paid stops, refreshes
        /// status and reads the new expiry for the message; any other status keeps polling, and
        /// request or parse errors wait for the next tick.
        /// </summary>
        private async Task PollAsync()
        {
            if (string.IsNullOrEmpty(_outTradeNo))
            {
                return;
            }

            if (++_polls > 150)
            {
                _pollTimer!.Stop();
                txtPayHint.Text = "支付轮询超时";
                ShowQrMask("⚠", "二维码已超时", "若已付款请点「刷新状态」，否则重新生成");
                btnMain.Content = "重新生成二维码";
                btnMain.IsEnabled = true;
                SetNotice(NoticeKind.Warn, "⚠", "支付轮询超时；若已完成支付请点击「刷新状态」确认。");
                return;
            }

            try
            {
                var resp = await Http.GetStringAsync(_server + "/api/v1/pay/status?out_trade_no=" + Uri.EscapeDataString(_outTradeNo));
                string status;
                using (var doc = JsonDocument.Parse(resp))
                {
                    status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : "";

                    if (status == "closed")
                    {
                        _pollTimer!.Stop();
                        ShowQrMask("⚠", "订单已关闭", "请重新选择套餐生成二维码");
                        btnMain.Content = "重新生成二维码";
                        btnMain.IsEnabled = true;
                        SetNotice(NoticeKind.Warn, "⚠", "订单已关闭，请重新生成二维码。");
                        return;
                    }

                    if (status == "paid")
                    {
                        _pollTimer!.Stop();
                        // Refreshing first puts the new expiry on the status card; the second
                        // status request below only extracts expires_at for the success message.
                        await RefreshDeviceAsync(Http);

                        long newExp = 0;
                        try
                        {
                            var sResp = await Http.GetStringAsync(_server + "/api/v1/device/status?machine_code=" + Uri.EscapeDataString(_machine));
                            using var sDoc = JsonDocument.Parse(sResp);
                            if (sDoc.RootElement.TryGetProperty("payload", out var pl)
                                && pl.TryGetProperty("expires_at", out var ex))
                            {
                                newExp = ex.GetInt64();
                            }
                        }
                        catch
                        {
                        }

                        // A missing or zero expiry becomes MinValue for the message.
                        var newTime = newExp > 0 ? DateTimeOffset.FromUnixTimeSeconds(newExp).ToLocalTime() : DateTimeOffset.MinValue;
                        // The payment counts as extended when no earlier expiry was recorded or
                        // the new expiry is later.
                        bool extended = _payExpiryBefore == DateTime.MinValue || newTime > _payExpiryBefore;
                        if (extended)
                        {
                            ShowQrMask("✅", "支付成功", "订阅已到账");
                            txtMaskIcon.Foreground = (Brush)FindResource("Green");
                            btnMain.Content = "继续续费";
                            btnMain.IsEnabled = true;
                            txtPayHint.Text = "可继续购买，时长自动累加";
                            SetNotice(NoticeKind.Ok, "✅", "支付成功，订阅已延长至 " + newTime.ToString("yyyy-MM-dd") + "。可关闭本窗口。");
                        }
                        else
                        {
                            btnMain.Content = "继续续费";
                            btnMain.IsEnabled = true;
                            SetNotice(NoticeKind.Warn, "⚠", "支付已确认，但到期时间尚未更新。请稍后点击「刷新状态」确认。");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides both the QR image and the mask and brings back the text hint.
        /// </summary>
        private void HideQr()
        {
            imgQr.Visibility = Visibility.Collapsed;
            txtQrHint.Visibility = Visibility.Visible;
            qrMask.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Covers the QR area with an icon, title and detail; the icon colour is reset each time,
        /// so the green success icon from PollAsync does not carry over.
        /// </summary>
        private void ShowQrMask(string icon, string title, string detail)
        {
            imgQr.Visibility = Visibility.Collapsed;
            txtQrHint.Visibility = Visibility.Collapsed;
            txtMaskIcon.Text = icon;
            txtMaskIcon.Foreground = (Brush)FindResource("Ink");
            txtMaskTitle.Text = title;
            txtMaskDetail.Text = detail ?? "";
            qrMask.Visibility = Visibility.Visible;
        }

        private enum NoticeKind
        {
            Info,
            Ok,
            Warn,
            Err,
        }

        /// <summary>
        /// Shows the notice bar in one of four colour schemes; Info and any value outside the enum
        /// use the default scheme.
        /// </summary>
        private void SetNotice(NoticeKind kind, string icon, string text)
        {
            string bg, bd, fg;
            switch (kind)
            {
                case NoticeKind.Ok:
                    bg = "#EAF7EE";
                    bd = "#C9E9D3";
                    fg = "#1E7A33";
                    break;
                case NoticeKind.Warn:
                    bg = "#FFF4E5";
                    bd = "#FBE0B8";
                    fg = "#9A5B00";
                    break;
                case NoticeKind.Err:
                    bg = "#FDECEA";
                    bd = "#F8CFC9";
                    fg = "#B02A18";
                    break;
                default:
                    bg = "#EAF2FB";
                    bd = "#CFE1F5";
                    fg = "#111111";
                    break;
            }

            var conv = new System.Windows.Media.BrushConverter();
            noticeBar.Background = (Brush)conv.ConvertFromString(bg)!;
            noticeBar.BorderBrush = (Brush)conv.ConvertFromString(bd)!;
            txtNotice.Foreground = (Brush)conv.ConvertFromString(fg)!;
            txtNoticeIcon.Foreground = (Brush)conv.ConvertFromString(fg)!;
            txtNoticeIcon.Text = icon;
            txtNotice.Text = text;
            noticeBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Ignores events with no change on an empty row, such as while the panel is being cleared;
        /// otherwise recomputes the arrows with a 2-unit tolerance.
        /// </summary>
        private void planScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.HorizontalChange == 0 && e.ExtentWidthChange == 0 && e.ViewportWidthChange == 0 && e.ExtentWidth == 0)
            {
                return;
            }

            UpdateArrows();
        }

        private void UpdateArrows()
        {
            btnArrL.Visibility = planScroll.HorizontalOffset > 2 ? Visibility.Visible : Visibility.Collapsed;
            btnArrR.Visibility = planScroll.HorizontalOffset < planScroll.ScrollableWidth - 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnArrL_Click(object sender, RoutedEventArgs e) => ScrollPlans(-Step);
        private void btnArrR_Click(object sender, RoutedEventArgs e) => ScrollPlans(Step);

        /// <summary>
        /// Scrolls by delta, clamped to 0..ScrollableWidth: at offset 100 with 300 scrollable, a
        /// left step would reach -106 and stops at 0.
        /// </summary>
        private void ScrollPlans(double delta)
        {
            double x = planScroll.HorizontalOffset + delta;
            if (x < 0)
            {
                x = 0;
            }

            if (x > planScroll.ScrollableWidth)
            {
                x = planScroll.ScrollableWidth;
            }

            planScroll.ScrollToHorizontalOffset(x);
            UpdateArrows();
        }

        /// <summary>
        /// Turns vertical wheel motion into one-card horizontal steps, with wheel up (positive
        /// Delta) scrolling left. When nothing overflows the event passes on unhandled.
        /// </summary>
        private void planScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (planScroll.ScrollableWidth <= 0)
            {
                return;
            }

            ScrollPlans(e.Delta > 0 ? -Step : Step);
            e.Handled = true;
        }

        /// <summary>
        /// Lets the custom title bar drag the window; DragMove throws unless the left button is
        /// down, and that is ignored.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        private async void badgeReferral_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            await OpenReferralAsync();
        }

        /// <summary>
        /// Runs the host's referral dialog; true means a referral was applied and triggers a full
        /// reload. Returns false when there is no handler or it throws.
        /// </summary>
        internal async Task<bool> OpenReferralAsync()
        {
            if (ReferralHandler is null)
            {
                SetNotice(NoticeKind.Warn, "!", "当前环境未提供「星火计划」窗口，可到客户端订阅中心打开。");
                return false;
            }

            try
            {
                bool applied = ReferralHandler();
                if (applied)
                {
                    await LoadAsync();
                }

                return applied;
            }
            catch (Exception ex)
            {
                SetNotice(NoticeKind.Err, "⛔", "打开邀请窗口失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops all three timers before closing so no tick runs against a closed window.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _pollTimer?.Stop();
            }
            catch
            {
            }

            try
            {
                _debounce?.Stop();
                _autoPrepay?.Stop();
            }
            catch
            {
            }

            Close();
        }

        /// <summary>
        /// In-window login; needs a server and a host LoginHandler. After it succeeds the token is
        /// read from the shared session file, the host is notified through SessionChanged, and
        /// everything reloads.
        /// </summary>
        private async void btnRelogin_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_server))
            {
                SetNotice(NoticeKind.Err, "⛔", "未配置订阅服务器，无法登录。");
                return;
            }

            if (LoginHandler is null)
            {
                SetNotice(NoticeKind.Warn, "!", "当前环境不支持在窗口内登录：请在客户端登录后回来点「刷新状态」。");
                return;
            }

            try
            {
                if (!await LoginHandler())
                {
                    return;
                }

                ReadSharedSession(out var token, out var nick);
                if (string.IsNullOrEmpty(token))
                {
                    SetNotice(NoticeKind.Warn, "!", "登录未完成（未取到会话凭证），请重试。");
                    return;
                }

                _sessionToken = token;
                if (string.IsNullOrWhiteSpace(nick))
                {
                    nick = "微信用户";
                }

                try
                {
                    SessionChanged?.Invoke(token, nick!);
                }
                catch
                {
                }

                SetNotice(NoticeKind.Ok, "√", "登录成功：" + nick + "（已绑定本机）");
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SetNotice(NoticeKind.Err, "⛔", "登录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Reads token and nickname from the shared session file in roaming application data; each
        /// stays empty when the file is missing or unreadable or its value is not a string.
        /// </summary>
        private static void ReadSharedSession(out string token, out string nickname)
        {
            token = "";
            nickname = "";
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolraFen",
                    "wx_session.json");
                if (!File.Exists(path))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("session_token", out var t)
                    && t.ValueKind == JsonValueKind.String)
                {
                    token = t.GetString() ?? "";
                }

                if (doc.RootElement.TryGetProperty("nickname", out var n)
                    && n.ValueKind == JsonValueKind.String)
                {
                    nickname = n.GetString() ?? "";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Avatar URL from the same session file, or empty on any problem.
        /// </summary>
        private static string LoadAvatarFromSession()
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolraFen",
                    "wx_session.json");
                if (!File.Exists(path))
                {
                    return "";
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("avatar", out var a)
                    && a.ValueKind == JsonValueKind.String)
                {
                    return a.GetString() ?? "";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Writes the shared session file, creating its folder first; the whole file is replaced,
        /// so any field not passed is saved empty. Failures are ignored.
        /// </summary>
        private static void WriteSharedSession(string token, string nickname, string machine, string? avatar = null)
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolraFen",
                    "wx_session.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(new
                {
                    session_token = token ?? "",
                    nickname = nickname ?? "",
                    machine_code = machine ?? "",
                    avatar = avatar ?? "",
                    saved_at = DateTime.UtcNow.ToString("o"),
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Completes a login started elsewhere: binds this machine to the token on the server and
        /// only then writes the session file. An empty token or a failed bind returns false and
        /// leaves the file untouched.
        /// </summary>
        internal async Task<bool> FinishLoginAsync(string token, string nickname, string? avatar = null)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            if (!await BindDeviceAsync(token))
            {
                return false;
            }

            // A null avatar keeps the one already stored in the session file.
            var resolvedAvatar = avatar ?? LoadAvatarFromSession();
            WriteSharedSession(token, nickname, _machine, resolvedAvatar);
            return true;
        }

        /// <summary>
        /// Posts the bind request. Non-2xx responses and bodies with ok set to false are failures
        /// shown in the notice bar; any other 2xx JSON object counts as success, and a body that is
        /// not a JSON object ends in the exception branch.
        /// </summary>
        private async Task<bool> BindDeviceAsync(string token)
        {
            try
            {
                var body = JsonSerializer.Serialize(new
                {
                    token,
                    machine_code = _machine,
                    client_type = "online",
                    client_version = "",
                });
                var resp = await Http.PostAsync(
                    _server + "/api/v1/device/bind",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                string payload = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    SetNotice(NoticeKind.Err, "⛔", $"绑定本机失败（HTTP {(int)resp.StatusCode}）：{Truncate(payload, 120)}");
                    return false;
                }

                using (var doc = System.Text.Json.JsonDocument.Parse(payload))
                {
                    if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.False)
                    {
                        string err = "";
                        string msg = "";
                        if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                        {
                            err = e.GetString() ?? "";
                        }

                        if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                        {
                            msg = m.GetString() ?? "";
                        }

                        // The server message wins; without one, DEVICE_LIMIT_REACHED gets a fixed
                        // text about the 3-computer limit and other codes are shown as they are.
                        var detail = string.IsNullOrEmpty(msg) ? (err == "DEVICE_LIMIT_REACHED" ? "该微信账号已绑定 3 台电脑（上限 3 台）。" : "绑定本机失败：" + err) : msg;
                        SetNotice(NoticeKind.Err, "⛔", detail + " 本机机器码：" + _machine);
                        // The device limit also gets a modal dialog, because this machine cannot
                        // use the subscription until another device is unbound.
                        if (err == "DEVICE_LIMIT_REACHED")
                        {
                            MessageBox.Show(detail + "\n\n本机暂时无法使用订阅功能。\n如需在本机使用，请联系管理员解绑一台不用的电脑后重新登录。\n\n本机机器码：" + _machine,
                                "设备数量已达上限", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                SetNotice(NoticeKind.Err, "⛔", "绑定本机异常：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reconciles the held token with the shared session file and returns true only when they
        /// differed and the held token was replaced. A missing file counts as an empty token and
        /// leads to the logged-out state; null and empty count as equal, so an empty start with no
        /// file returns false. Read or parse errors return false and change nothing.
        /// </summary>
        private bool SyncSessionFromDisk()
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolraFen",
                    "wx_session.json");
                string diskToken = "";
                if (File.Exists(path))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("session_token", out var t)
                        && t.ValueKind == JsonValueKind.String)
                    {
                        diskToken = t.GetString() ?? "";
                    }
                }

                if (string.Equals(diskToken ?? "", _sessionToken ?? "", StringComparison.Ordinal))
                {
                    return false;
                }

                _sessionToken = diskToken;
                if (string.IsNullOrEmpty(diskToken))
                {
                    ApplyLoggedOutState(null);
                }
                else
                {
                    try
                    {
                        // A new token blanks the shown identity until the next status refresh
                        // fills it in, and re-enables the main button.
                        RenderAccount(null, 0, null);
                    }
                    catch
                    {
                    }

                    try
                    {
                        btnMain.IsEnabled = true;
                    }
                    catch
                    {
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the held token, shows the logged-out account row and disables the main button;
        /// the session file is not touched here. A non-empty notice is shown as a success message.
        /// </summary>
        internal void ApplyLoggedOutState(string? notice)
        {
            _sessionToken = "";
            try
            {
                RenderAccount(null, 0, null);
            }
            catch
            {
            }

            try
            {
                btnMain.IsEnabled = false;
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(notice))
                {
                    SetNotice(NoticeKind.Ok, "√", notice);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logout after confirmation: the host cleanup and logout callbacks run first, then local
        /// state is cleared and everything reloads. LoadAsync begins with SyncSessionFromDisk, so
        /// the token the session file holds after the callbacks decides the reloaded state.
        /// </summary>
        private async void btnUnbind_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "确认退出微信登录？\n\n退出后本机立即失去订阅权限（订阅仍保留在你的微信账号上，重新扫码即可恢复）。\n\n注意：退出登录不会释放设备名额 —— 如需更换电脑，请联系管理员解绑不用的设备。",
                "退出登录",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                LocalStateCleanup?.Invoke();
            }
            catch
            {
            }

            try
            {
                LogoutRequested?.Invoke();
            }
            catch
            {
            }

            ApplyLoggedOutState("已退出微信登录。重新扫码即可恢复本机订阅。");
            await LoadAsync();
        }

        /// <summary>
        /// Opens the server base URL in the default browser through the shell.
        /// </summary>
        private void btnBrowser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(_server) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SetNotice(NoticeKind.Err, "⛔", "无法打开浏览器：" + ex.Message);
            }
        }

        /// <summary>
        /// The main button's role lives in its caption: it acts as the invoice button exactly when
        /// the caption equals the one PrepayAsync sets.
        /// </summary>
        private bool IsMainButtonInvoice()
        {
            return string.Equals(btnMain.Content as string, "发票开具", StringComparison.Ordinal);
        }

        /// <summary>
        /// Hands off to the host's invoice window, or tells the user where invoices are issued when
        /// no handler is set.
        /// </summary>
        private void OpenInvoiceWindow()
        {
            if (InvoiceHandler is not null)
            {
                try
                {
                    InvoiceHandler();
                }
                catch (Exception ex)
                {
                    SetNotice(NoticeKind.Err, "⛔", "打开发票窗口失败：" + ex.Message);
                }
                return;
            }

            SetNotice(NoticeKind.Warn, "!", "发票请在客户端「订阅中心」里开具（当前环境未提供发票窗口）。");
        }

        private void btnInvoice_Click(object sender, RoutedEventArgs e)
        {
            OpenInvoiceWindow();
        }

        /// <summary>
        /// Manual refresh; RefreshDeviceAsync handles its own request errors, so the success notice
        /// can appear while the status card shows a connection error.
        /// </summary>
        private async void lnkRefresh_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                await RefreshDeviceAsync(Http);
                SetNotice(NoticeKind.Ok, "✅", "状态已刷新。");
            }
            catch (Exception ex)
            {
                SetNotice(NoticeKind.Err, "⛔", "刷新失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Opens the Logs folder next to the running executable, or reports the path when it does
        /// not exist.
        /// </summary>
        private void lnkLog_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName!) ?? "", "Logs");
                if (Directory.Exists(dir))
                {
                    Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
                }
                else
                {
                    SetNotice(NoticeKind.Info, "ℹ", "日志目录不存在：" + dir);
                }
            }
            catch (Exception ex)
            {
                SetNotice(NoticeKind.Err, "⛔", "无法打开日志目录：" + ex.Message);
            }
        }

        /// <summary>
        /// Cuts a string to max characters and adds an ellipsis; null or empty gives an empty
        /// string. A 150-character body with max 120 keeps the first 120 characters.
        /// </summary>
        private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max) + "…");

        /// <summary>
        /// Turns a failed prepay response into a user message. Known error codes in the JSON body
        /// come first, then fixed texts for 503 and 404, otherwise the status with up to 100
        /// characters of the body. A non-JSON body or a non-string error leaves the code empty.
        /// </summary>
        private static string DescribePrepayError(int status, string body)
        {
            string err = "";
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var e))
                {
                    err = e.GetString() ?? "";
                }
            }
            catch
            {
            }

            switch (err)
            {
                case "WXPAY_NOT_CONFIGURED":
                    return "服务端未配置微信支付，请联系管理员开通收款配置后重试。";
                case "UNKNOWN_PLAN":
                    return "该套餐已下架，请点击「刷新状态」重新获取套餐列表。";
                case "BAD_MACHINE_CODE":
                    return "机器码格式不合法（需 16 位十六进制），请重启程序后重试。";
                case "DEVICE_DISABLED":
                    return "本机已被管理员停用，无法下单，请联系客服。";
            }

            if (status == 503)
            {
                return "支付服务暂不可用（503），请稍后重试。";
            }

            if (status == 404)
            {
                return "订阅服务地址不正确（404）。";
            }

            return "HTTP " + status + " " + Truncate(body, 100);
        }
    }
}
