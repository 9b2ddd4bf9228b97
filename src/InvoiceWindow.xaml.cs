/*
 * Fetches the user's paid orders and issued invoices from the server with the session token, shows
 * each order as a checkable row, posts one invoice application for the ticked orders, and opens an
 * issued invoice attachment in the browser. LoadAsync runs on Loaded, on refresh and after a
 * successful submit. It rebuilds _rows and the list items together, replaces _invoices, and then
 * calls UpdateButtons. UpdateButtons derives both action buttons from _rows, _invoices, HasSession
 * and _busy, so each of these must be current before it is called. All JSON fields are read
 * through GetStr, GetInt and GetBool, which fall back to empty, zero or false when a field is
 * missing or has the wrong kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolraFen
{
    /// <summary>
    /// 在线小助手：发票流程。
    /// 会话沿用在线登录 token；不弹扫码；下载走后台提供的发票附件 URL。
    /// </summary>
    public partial class InvoiceWindow : Window
    {
        /// <summary>
        /// Trailing slashes are trimmed so that API paths beginning with "/" can be appended
        /// without producing a double slash.
        /// </summary>
        private readonly string _server;
        private readonly string _machine;
        /// <summary>
        /// The token is sent as a query parameter on the orders GET, inside the JSON body on the
        /// apply POST, and appended to relative attachment URLs.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// True only while a submit request is in flight; UpdateButtons reads it so both action
        /// buttons stay disabled until the finally block clears it.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// One instance per element of the "orders" array; Box is the row's checkbox, which
        /// btnSubmit_Click reads to collect the selection.
        /// </summary>
        private sealed class OrderRow
        {
            public string OutTradeNo;
            public string PlanName;
            public int Days;
            public int AmountCents;
            public string PaidAt;
            public bool Invoiced;
            public string InvoiceStatus;
            public CheckBox Box;
        }

        /// <summary>
        /// Kept in the same order as lstOrders.Items; BuildOrderList clears and refills both
        /// together.
        /// </summary>
        private readonly List<OrderRow> _rows = new List<OrderRow>();
        /// <summary>
        /// Holds clones so the elements remain readable after the JsonDocument that produced them
        /// is disposed.
        /// </summary>
        private List<JsonElement> _invoices = new List<JsonElement>();

        public InvoiceWindow(string server, string machineCode, string sessionToken)
        {
            InitializeComponent();
            _server = (server ?? "").TrimEnd('/');
            _machine = machineCode ?? "";
            _token = sessionToken ?? "";
            // Loading waits for Loaded so the named controls already exist; LoadAsync catches its
            // own exceptions, so the async void lambda does not throw.
            Loaded += async (s, e) =>
            {
                await LoadAsync();
            };
        }

        /// <summary>
        /// Null constructor arguments become empty strings, which makes this false.
        /// </summary>
        private bool HasSession => !string.IsNullOrEmpty(_server) && !string.IsNullOrEmpty(_token);

        // ------------------------------------------------------------ 载入
        private async System.Threading.Tasks.Task LoadAsync()
        {
            // With no session, no request is sent and the buttons are disabled directly; rows from
            // an earlier load stay on screen.
            if (!HasSession)
            {
                ShowEmptyState("会话已失效，请返回账号主动在线登录；不自动扫码。");
                SetHint("会话已失效，请返回账号主动在线登录；不自动扫码。", true);
                btnSubmit.IsEnabled = false;
                btnDownload.IsEnabled = false;
                return;
            }

            try
            {
                btnRefresh.IsEnabled = false;
                var url = _server + "/api/v1/invoice/orders?token=" + Uri.EscapeDataString(_token);
                using (var resp = await Http.GetAsync(url))
                {
                    string raw = await resp.Content.ReadAsStringAsync();
                    // A 401 is handled like a missing session; any other non-success status leaves
                    // the current list untouched and only sets a hint.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ShowEmptyState("会话已失效，请返回账号主动在线登录；不自动扫码。");
                        SetHint("会话已失效，请返回账号主动在线登录；不自动扫码。", true);
                        btnSubmit.IsEnabled = false;
                        btnDownload.IsEnabled = false;
                        return;
                    }
                    if (!resp.IsSuccessStatusCode)
                    {
                        SetHint("读取订单失败（" + (int)resp.StatusCode + "），请点「刷新」重试。", true);
                        return;
                    }

                    // A body that is not valid JSON throws here and is reported by the catch as a
                    // network error. BuildOrderList may call UpdateButtons before invoices are
                    // read, so the final UpdateButtons call is what reflects the new data.
                    using (var doc = JsonDocument.Parse(raw))
                    {
                        JsonElement root = doc.RootElement;
                        BuildOrderList(root);
                        ReadInvoices(root);
                        UpdateButtons();
                    }
                }
            }
            catch (Exception ex)
            {
                SetHint("网络异常：" + ex.Message, true);
            }
            finally
            {
                // This runs even on the early returns above, so refresh is always re-enabled.
                btnRefresh.IsEnabled = true;
            }
        }

        private void ReadInvoices(JsonElement root)
        {
            // The list is replaced rather than appended to, so a response without an "invoices"
            // array empties the download choices.
            _invoices = new List<JsonElement>();
            if (root.TryGetProperty("invoices", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                    _invoices.Add(item.Clone());
            }
        }

        private void BuildOrderList(JsonElement root)
        {
            lstOrders.Items.Clear();
            _rows.Clear();

            var items = new List<JsonElement>();
            if (root.TryGetProperty("orders", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in arr.EnumerateArray())
                    items.Add(it.Clone());
            }

            // _rows was already cleared above, so ShowEmptyState also collapses the list to its
            // empty height.
            if (items.Count == 0)
            {
                SetListDensity(0);
                ShowEmptyState("暂无可开票的已付订单。\n完成支付后可在此申请电子发票。");
                return;
            }

            SetListDensity(items.Count);
            txtEmpty.Visibility = Visibility.Collapsed;
            foreach (var item in items)
            {
                // Missing fields fall back to "" or 0, and invoiced defaults to false, which makes
                // such an order selectable.
                var r = new OrderRow
                {
                    OutTradeNo = GetStr(item, "out_trade_no"),
                    PlanName = GetStr(item, "plan_name"),
                    Days = GetInt(item, "days", 0),
                    AmountCents = GetInt(item, "amount_cents", 0),
                    PaidAt = GetStr(item, "paid_at"),
                    Invoiced = GetBool(item, "invoiced"),
                    InvoiceStatus = GetStr(item, "invoice_status")
                };

                // Rows that are already invoiced get a disabled checkbox and no click handler, so
                // they can never be selected.
                var box = new CheckBox
                {
                    IsChecked = false,
                    IsEnabled = !r.Invoiced,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 10, 0)
                };
                r.Box = box;

                // For example, plan "Pro", 12990 cents and 30 days gives "Pro · ¥129.90（30 天）"; an
                // empty plan name uses the generic label, and days ≤ 0 drops the suffix.
                var title = new TextBlock
                {
                    Text = (string.IsNullOrEmpty(r.PlanName) ? "订阅" : r.PlanName) + " · " + Money(r.AmountCents) +
                           (r.Days > 0 ? "（" + r.Days + " 天）" : ""),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11))
                };
                string state = r.Invoiced ? StatusText(r.InvoiceStatus) : "可申请";
                var sub = new TextBlock
                {
                    Text = r.OutTradeNo + " · " + ShortDate(r.PaidAt) + " · " + state,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(r.Invoiced
                        ? Color.FromRgb(0x9A, 0x9A, 0x9A)
                        : Color.FromRgb(0x5A, 0x5A, 0x5A)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };

                var col = new StackPanel();
                col.Children.Add(title);
                col.Children.Add(sub);

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(box, 0);
                Grid.SetColumn(col, 1);
                grid.Children.Add(box);
                grid.Children.Add(col);

                var li = new ListBoxItem
                {
                    Content = grid,
                    Padding = new Thickness(8, 7, 8, 7),
                    ToolTip = r.Invoiced ? state : null,
                    Cursor = r.Invoiced ? Cursors.Arrow : Cursors.Hand
                };
                if (!r.Invoiced)
                {
                    // A click anywhere on an uninvoiced row flips its checkbox, treating an unset
                    // state as unchecked.
                    li.MouseLeftButtonUp += (s, e) =>
                    {
                        box.IsChecked = !(box.IsChecked ?? false);
                    };
                }
                lstOrders.Items.Add(li);
                _rows.Add(r);
            }
        }

        /// <summary>
        /// 根据可开票订单条数收口窗口高度和列表高度。
        /// 订单只有一条时不保留三条订单的固定大空白；订单更多时仍限制在约三条高度并内部滚动。
        /// </summary>
        private void SetListDensity(int orderCount)
        {
            // Worked sizes: 0 orders gives a 104 list and a 498 window; 1 order gives 12+48=60 and
            // 454; 5 orders are capped at 3 visible, giving 156 and 550, and the list scrolls.
            if (orderCount <= 0)
            {
                bdList.Height = 104;
                Height = 498;
                return;
            }

            int visible = Math.Min(orderCount, 3);
            bdList.Height = 12 + visible * 48;
            Height = 394 + bdList.Height;
        }

        private void ShowEmptyState(string text)
        {
            // The height is collapsed only when there are no rows, so an error shown over existing
            // rows keeps the current layout.
            if (_rows.Count == 0) SetListDensity(0);
            txtEmpty.Text = text;
            txtEmpty.Visibility = Visibility.Visible;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Submit needs at least one uninvoiced row; whether any row is ticked is checked only
            // on click.
            bool hasChoice = _rows.Exists(r => !r.Invoiced);
            btnSubmit.IsEnabled = hasChoice && HasSession && !_busy;
            btnDownload.IsEnabled = HasDownloadable() && HasSession && !_busy;
        }

        /// <summary>
        /// An invoice counts as downloadable when has_file is true or a nonzero number.
        /// </summary>
        private bool HasDownloadable()
        {
            foreach (var inv in _invoices)
            {
                if (GetBool(inv, "has_file")) return true;
            }
            return false;
        }

        // ------------------------------------------------------------ 交互
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, for example on a right click,
            // and any exception is ignored.
            try { DragMove(); } catch { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleType_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while XAML is still loading, before later controls are created, so
            // every control is null-checked.
            bool company = rbCompany != null && (rbCompany.IsChecked ?? false);
            if (txtTaxNo == null) return;

            // 税号只有企业发票需要。
            txtTaxNo.IsEnabled = company;
            lblTaxNo.Text = company ? "企业税号" : "企业税号（个人无需填写）";
            // Switching to personal clears the tax number and sets the title limit to 100;
            // switching to company leaves MaxLength unchanged.
            if (!company)
            {
                txtTaxNo.Text = "";
                if (txtTitle != null) txtTitle.MaxLength = 100;
            }
        }

        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            SetHint("正在刷新…", false);
            await LoadAsync();
            // With no session, no rows or a failed load, the hint set by LoadAsync is left in place.
            if (HasSession && _rows.Count > 0 && txtHint.Text == "正在刷新…") SetHint("已刷新。", false);
        }

        private async void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second submit while a request is still outstanding.
            if (_busy) return;

            // 1) 收集选中的订单
            var selected = new List<string>();
            foreach (var r in _rows)
            {
                // Invoiced is checked again so that a ticked row can never send an already
                // invoiced order.
                if (r.Box != null && (r.Box.IsChecked ?? false) && !r.Invoiced)
                    selected.Add(r.OutTradeNo);
            }
            if (selected.Count == 0)
            {
                SetHint("请先勾选要开票的订单（可多选合并开一张）。", true);
                return;
            }

            bool company = rbCompany != null && (rbCompany.IsChecked ?? false);
            string title = (txtTitle.Text ?? "").Trim();
            string email = (txtEmail.Text ?? "").Trim();
            string taxNo = company ? (txtTaxNo.Text ?? "").Trim() : "";

            // 2) 本地兜底校验（服务端是最终裁决）
            if (title.Length < 2)
            {
                SetHint("请填写发票抬头（至少 2 个字）。", true);
                txtTitle.Focus();
                return;
            }
            // This loose check only requires "@" and "." somewhere in the text; for example,
            // "a@b." passes.
            if (!email.Contains("@") || !email.Contains("."))
            {
                SetHint("请填写可接收电子发票的邮箱。", true);
                txtEmail.Focus();
                return;
            }
            // After trimming, the tax number must be 15 to 20 characters inclusive; "personal"
            // skips this check because taxNo is forced empty.
            if (company && (taxNo.Length < 15 || taxNo.Length > 20))
            {
                SetHint("企业抬头必须填写 15~20 位税号。", true);
                txtTaxNo.Focus();
                return;
            }

            _busy = true;
            btnSubmit.IsEnabled = false;
            btnSubmit.Content = "提交中…";
            try
            {
                // tax_no is null for personal invoices, and the serializer writes it as a JSON
                // null by default.
                var body = JsonSerializer.Serialize(new
                {
                    token = _token,
                    out_trade_nos = selected.ToArray(),
                    invoice_type = company ? "company" : "personal",
                    invoice_title = title,
                    recipient_email = email,
                    tax_no = company ? taxNo : null
                });
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var resp = await Http.PostAsync(_server + "/api/v1/invoice/apply", content))
                {
                    string raw = await resp.Content.ReadAsStringAsync();
                    // Returning here still runs the finally block, which resets _busy and the
                    // button.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        SetHint("会话已失效，请返回账号主动在线登录；不自动扫码。", true);
                        return;
                    }
                    // Error responses other than 401 are also parsed for ok, message and error; a
                    // non-JSON body throws and is reported by the catch.
                    using (var doc = JsonDocument.Parse(raw))
                    {
                        JsonElement root = doc.RootElement;
                        bool ok = GetBool(root, "ok");
                        if (ok)
                        {
                            bool repairing = GetBool(root, "repairing");
                            SetHint(repairing
                                ? "✅ 补正已提交，我们会尽快重新处理。"
                                : "✅ 申请已提交。电子发票将发送到 " + email + "，一般 1~3 个工作日。", false);
                            // Reloading rebuilds the rows unchecked. The loop that follows also
                            // clears ticks on the old rows when the reload fails and leaves them
                            // in place.
                            await LoadAsync();
                            foreach (var r in _rows)
                            {
                                if (r.Box != null) r.Box.IsChecked = false;
                            }
                            return;
                        }

                        string msg = GetStr(root, "message");
                        // Without a message, the server's error code is shown instead, or empty
                        // brackets when that is also missing.
                        if (string.IsNullOrEmpty(msg)) msg = "提交失败（" + GetStr(root, "error") + "）";
                        SetHint("⛔ " + msg, true);
                    }
                }
            }
            catch (Exception ex)
            {
                SetHint("网络异常：" + ex.Message, true);
            }
            finally
            {
                _busy = false;
                btnSubmit.Content = "提交申请 / 补正";
                UpdateButtons();
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            string url = "";
            string name = "";
            // Only the first invoice that has a file is opened, even when several have one.
            foreach (var inv in _invoices)
            {
                if (GetBool(inv, "has_file"))
                {
                    url = GetStr(inv, "file_url");
                    name = GetStr(inv, "file_name");
                    break;
                }
            }
            if (string.IsNullOrEmpty(url))
            {
                SetHint("暂无可下载的发票附件：申请已受理后由财务开具，开具完成才能下载。", true);
                return;
            }

            try
            {
                // 附件可能是相对路径；宿主端带会话 token 才能校验下载权限
                string final = url;
                // Any URL not starting with "http" is treated as server-relative. For example,
                // "files/a.pdf" becomes server + "/files/a.pdf?token=…", or uses "&" when a query
                // string is already present. Absolute URLs are opened as given, without the token.
                if (!final.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    final = _server.TrimEnd('/') + (final.StartsWith("/") ? final : "/" + final);
                    if (!string.IsNullOrEmpty(_token))
                        final = final + (final.Contains("?") ? "&" : "?") + "token=" + Uri.EscapeDataString(_token);
                }
                // UseShellExecute is needed so the URL opens in the default browser; on .NET Core
                // it defaults to false.
                Process.Start(new ProcessStartInfo(final) { UseShellExecute = true });
                SetHint("已在浏览器中打开" + (string.IsNullOrEmpty(name) ? "发票附件" : "：" + name), false);
            }
            catch (Exception ex)
            {
                SetHint("无法打开附件：" + ex.Message, true);
            }
        }

        // ------------------------------------------------------------ 工具
        private void SetHint(string text, bool isError)
        {
            txtHint.Text = text ?? "";
            txtHint.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xE5, 0x48, 0x4D)
                : Color.FromRgb(0x5A, 0x5A, 0x5A));
        }

        /// <summary>
        /// One client is shared by all windows; hitting the 15-second timeout throws, and the
        /// callers report that as a network error.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static string Money(int cents)
        {
            // Integer cents are divided by 100.0, so 5 becomes "¥0.05"; the decimal separator
            // follows the current culture.
            return "¥" + (cents / 100.0).ToString("0.00");
        }

        private static string StatusText(string status)
        {
            // Unknown or empty statuses fall back to a generic "applied" label.
            switch (status)
            {
                case "pending": return "已提交待开";
                case "issued": return "已开具";
                case "rejected": return "已驳回";
                case "need_fix": return "待补正";
                default: return "已申请";
            }
        }

        private static string ShortDate(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            DateTime dt;
            // Parsing uses the current culture; when it fails, the first 10 characters are shown,
            // on the assumption that they hold a date prefix.
            if (DateTime.TryParse(raw, out dt)) return dt.ToString("yyyy-MM-dd");
            return raw.Length >= 10 ? raw.Substring(0, 10) : raw;
        }

        private static string GetStr(JsonElement e, string name)
        {
            JsonElement v;
            // Non-string values, including numbers and null, yield "". TryGetProperty throws when
            // e is not a JSON object.
            if (e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String) return v.GetString();
            return "";
        }

        private static int GetInt(JsonElement e, string name, int fallback)
        {
            JsonElement v;
            // GetInt32 throws on numbers that are fractional or outside the int range; during a
            // load, LoadAsync's catch reports this as a network error.
            if (e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.Number) return v.GetInt32();
            return fallback;
        }

        private static bool GetBool(JsonElement e, string name)
        {
            JsonElement v;
            if (!e.TryGetProperty(name, out v)) return false;
            if (v.ValueKind == JsonValueKind.True) return true;
            // Numbers count as true when nonzero; strings such as "true" count as false.
            return v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0;
        }
    }
}
