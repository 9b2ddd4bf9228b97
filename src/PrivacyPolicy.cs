/*
 * Holds the privacy-policy text and keeps a per-user consent record as a small JSON file under the
 * roaming application-data folder. EnsureConsent is the gate: it returns true at once when
 * HasConsent finds a record whose policy_version matches PolicyVersion. Otherwise it shows a modal
 * dialog with Text and, only when the user accepts, calls WriteConsent before returning. Show
 * displays the same text read-only and never touches the record. Revoke deletes the consent file
 * and the session file, so the next EnsureConsent call prompts again; changing PolicyVersion makes
 * older records fail the version check in the same way. File errors are swallowed throughout, so
 * callers see only a bool or nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolraFen.Licensing
{
    /// <summary>
    /// 隐私政策（V1.0丨生效日期：2026年10月24日）：政策正文、单独同意窗口，
    /// 以及同意记录的持久化与撤回。
    /// </summary>
    internal static class PrivacyPolicy
    {
        /// <summary>政策版本号。记录的版本与之不一致时视为未同意，需重新取得同意。</summary>
        public const string PolicyVersion = "1.0";

        /// <summary>政策生效日期。</summary>
        public const string EffectiveDate = "2026年10月24日";

        /// <summary>个人信息处理者联系邮箱。</summary>
        public const string ContactEmail = "privacy@toolkit-support.example";

        /// <summary>联系渠道（正文第十一条引用）。</summary>
        public const string ContactChannel = "邮箱：" + ContactEmail + "（推荐；15 个工作日内答复）；帮助文档：https://docs.example/wiki/privacy；微信公众号：示例技术支持号（发送「隐私」获取人工支持）";

        // ============================================================
        // 持久化记录：同意/撤回同意
        //
        // 记录路径：%ApplicationData%\SolraFen\privacy_consent.json
        // ============================================================
        private static string ConsentPath
        {
            get
            {
                // The path is rebuilt on every access from the current user's roaming
                // ApplicationData folder, under a SolraFen subfolder.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolraFen", "privacy_consent.json");
            }
        }

        // 微信登录会话文件；撤回同意时一并删除。
        private static string WxSessionPath
        {
            get
            {
                // This sits in the same folder as the consent file. This class only deletes it, in
                // Revoke; it never reads or writes it.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolraFen", "wx_session.json");
            }
        }

        private static Color Accent
        {
            // Used as the background of the primary button in both dialogs.
            get { return Color.FromRgb(0xA8, 0x55, 0xF7); }  // 紫色强调色
        }

        /// <summary>是否已对"当前版本的隐私政策"表示同意。文件缺失、损坏或记录的版本与
        /// 当前版本不一致均视为未同意。</summary>
        public static bool HasConsent
        {
            get
            {
                try
                {
                    // A missing file is the first-run case; it returns false before any read is
                    // attempted.
                    if (!File.Exists(ConsentPath)) return false;
                    // System.Text.Json matches JSON keys to ConsentRecord's snake_case property
                    // names. Malformed JSON throws and lands in the catch below as false. A file
                    // holding the JSON literal null deserializes to null, which the next line
                    // rejects.
                    ConsentRecord r = JsonSerializer.Deserialize<ConsentRecord>(
                        File.ReadAllText(ConsentPath, Encoding.UTF8));
                    // Only the version is checked; accepted_at and scope are ignored. For example,
                    // "1.0" passes, while "0.9" or a record with no policy_version key (null)
                    // fails, and so does a casing difference only if the text itself differs.
                    return r != null && string.Equals(r.policy_version, PolicyVersion, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>记录用户对本版隐私政策的同意（写入失败只丢记录，不影响本次授权）。</summary>
        private static void WriteConsent()
        {
            try
            {
                string dir = Path.GetDirectoryName(ConsentPath);
                // CreateDirectory does nothing if the folder already exists, but on first run the
                // SolraFen folder may not exist yet and WriteAllText would throw without it.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                ConsentRecord r = new ConsentRecord
                {
                    policy_version = PolicyVersion,
                    accepted_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    scope = "wechat-login+subscription"
                };
                // This overwrites any earlier record. UTF8Encoding(false) writes no byte-order
                // mark, and HasConsent reads with Encoding.UTF8, which accepts the file either
                // way.
                File.WriteAllText(ConsentPath,
                    JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }),
                    new UTF8Encoding(false));
            }
            catch { /* 写入失败不阻塞本次授权 */ }
        }

        /// <summary>撤回同意：删除同意记录与微信会话，使软件回到"未登录/未同意"状态
        /// （离线功能与已授权插件不受影响）。</summary>
        public static void Revoke()
        {
            // Each deletion has its own try, so a failure on the consent file still lets the
            // session file be deleted, and the reverse.
            try { if (File.Exists(ConsentPath)) File.Delete(ConsentPath); } catch { /* 尽力删除 */ }
            try { if (File.Exists(WxSessionPath)) File.Delete(WxSessionPath); } catch { /* 尽力删除 */ }
        }

        // ============================================================
        // 政策正文（V1.0丨生效日期：2026年10月24日）
        // ============================================================
        public static string Text
        {
            get
            {
                // The text is rebuilt on every get; each dialog reads it once. The version and
                // date lines are literal text, and only section 11.2 pulls in a constant
                // (ContactChannel).
                StringBuilder sb = new StringBuilder();
                // AppendLine adds Environment.NewLine after each string, so line("") produces a
                // blank separator line.
                Action<string> line = s => sb.AppendLine(s);
                line("SolraFen 隐私政策（个人信息保护告知）");
                line("版本：V1.0丨生效日期：2026年10月24日");
                line("");
                line("本政策是本软件《最终用户许可协议》(EULA) 不可分割的组成部分（对应 EULA 第七条）。");
                line("本政策与 EULA 就个人信息处理事项不一致时，以本政策为准。");
                line("个人信息处理者：示例科技有限公司（下称「我们」）。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("一、适用范围（先看这一条，确认与你用的版本是否相关）");
                line("──────────────────────────────────────────────────────────────");
                line("1.1 在线版（SolraFen_Online.exe 及配套在线插件）：提供微信扫码登录、订阅、");
                line("    邀请奖励等在线功能，会按本政策处理下列个人信息。");
                line("1.2 离线版（SolraFen_OffLine.exe）与云端免费版：不连接我们的服务器、不登录账号、");
                line("    不收集也不上传任何个人信息。它们只在本机读写安装配置（部署路径、");
                line("    已部署版本标记、许可文件），删除软件目录即可清除。");
                line("1.3 本政策不适用于微信、微信支付等腾讯提供的服务 —— 你对它们的使用受你与");
                line("    腾讯之间的协议约束。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("二、我们处理哪些个人信息（逐项列明，不多收）");
                line("──────────────────────────────────────────────────────────────");
                line("2.1 微信账号标识：OpenID（若服务端取得 UnionID 亦同）。来自你主动点击");
                line("    「微信登录」并在手机上同意微信网页授权（scope=snsapi_login）。");
                line("    用途：识别你的账号，使订阅、邀请奖励可跨设备恢复。不包含你的微信");
                line("    昵称、手机号、好友列表、聊天内容 —— 该授权范围不提供这些数据。");
                line("2.2 显示名：形如「微信用户_xxxxxx」，由 OpenID 后 6 位派生，仅用于界面展示，");
                line("    不是你的真实昵称。");
                line("2.3 微信头像 URL：来自微信授权返回的 headimgurl，仅用于界面展示。");
                line("2.4 本机机器码：由本机硬件标识（WMI 的 UUID）单向哈希得到，用于设备绑定、");
                line("    订阅归属判定与反滥用。它不含你的姓名、位置等信息，但可标识一台设备。");
                line("2.5 登录会话令牌与登录时间：保存在本机，用于免扫码登录；服务端保存有效期内的");
                line("    会话记录。");
                line("2.6 订阅与交易信息：套餐类型、有效期、订单号、支付结果与金额。");
                line("    不收集、不存储银行卡号、支付密码、验证码等支付敏感信息（由微信支付处理）。");
                line("2.7 公众号关注状态：你扫码关注「示例技术支持号」后，服务端会记录该微信账号");
                line("    已关注（用于登录校验）。");
                line("2.8 插件版本号与运行状态（如启动/授权核验结果）：用于授权核验、故障排查与");
                line("    版本兼容提示。不含你的项目数据、焊接参数、数模文件。");
                line("2.9 邀请关系：你在使用「邀请好友」功能时填写的邀请码，以及由此产生的奖励天数。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("三、处理目的与法律依据");
                line("──────────────────────────────────────────────────────────────");
                line("3.1 目的：① 账号识别与登录状态维持；② 授权/订阅绑定与跨设备恢复；");
                line("    ③ 订单对账与售后；④ 安全风控与反滥用；⑤ 版本兼容与故障排查；");
                line("    ⑥ 你主动参与的邀请奖励发放。");
                line("3.2 法律依据：为订立和履行你与我们之间的许可/订阅合同所必需（《个人信息保护法》");
                line("    第十三条第一款第二项），以及你在登录前对本政策的单独同意（同条第一款第一项）。");
                line("3.3 我们不将上述信息用于自动化决策（对你权益有重大影响的算法推荐、定价等），");
                line("    也不用于向你推送商业营销信息。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("四、处理方式、存储地点与保存期限");
                line("──────────────────────────────────────────────────────────────");
                line("4.1 传输：客户端与服务器之间使用 HTTPS 加密传输；服务端接口一律要求令牌鉴权。");
                line("4.2 存储地点：中华人民共和国境内的服务器。不涉及个人信息出境。");
                line("4.3 期限：账号相关信息保存至账号注销后 6 个月（用于争议处理与安全审计），");
                line("    期满即删除或匿名化；交易记录按法律法规要求的期限保存；本机令牌在你");
                line("    「退出登录」或解绑时清除。");
                line("4.4 最小化：只收集上表所列字段；不采集剪贴板、键盘输入、屏幕内容、");
                line("    文件内容或位置信息。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("五、对外提供与委托处理");
                line("──────────────────────────────────────────────────────────────");
                line("5.1 登录鉴权与头像获取依赖腾讯微信开放平台；支付依赖微信支付。这两类场景下");
                line("    数据由腾讯按其规则处理，我们不额外向其提供你的其他信息。");
                line("5.2 除下列情形外，我们不向任何第三方提供你的个人信息：① 你明确同意；");
                line("    ② 法律法规要求或司法/行政机关依法要求；③ 为履行合同所必需（如支付通道）。");
                line("5.3 我们不出售、不出租你的个人信息，也不向其提供用于其自身营销。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("六、你的权利与行使方式");
                line("──────────────────────────────────────────────────────────────");
                line("6.1 你有权查阅、复制、更正、补充、删除你的个人信息，并有权撤回同意、注销账号。");
                line("6.2 行使方式：");
                line("    · 删除/更正显示名、头像：直接在软件内「退出登录」并重新登录，或联系我们；");
                line("    · 撤回同意：软件内 EULA 窗口的「撤回隐私同意」按钮，或联系我们；");
                line("    · 注销账号与删除数据：通过下方渠道提交，我们将在 15 个工作日内处理并回复；");
                line("    · 索取个人信息副本：同上，以机器可读格式提供。");
                line("6.3 撤回同意不影响撤回前已进行的处理的效力；撤回后需登录的功能（订阅、");
                line("    邀请奖励、跨设备恢复）将不可用，但离线功能与已授权的插件功能不受影响。");
                line("6.4 我们不会因你行使上述权利而拒绝提供软件的基本功能。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("七、单独同意与不同意的后果");
                line("──────────────────────────────────────────────────────────────");
                line("7.1 在线版首次使用「微信登录」前，会单独向你展示本政策并征求同意；");
                line("    未经同意，客户端不会创建账号、不会上传任何个人信息，也不会渲染登录二维码。");
                line("7.2 拒绝同意不影响：安装/部署插件、在 PDPS 内使用已授权的插件功能、");
                line("    离线版的一切功能。仅「微信登录 / 订阅 / 邀请奖励」不可用。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("八、未成年人保护");
                line("──────────────────────────────────────────────────────────────");
                line("8.1 本软件面向具备完全民事行为能力的工程技术人员，不面向未满 14 周岁的儿童。");
                line("    若你是未成年人，请在监护人陪同下阅读本政策并取得其同意后使用在线功能。");
                line("8.2 若我们发现在未取得监护人同意的情况下收集了儿童个人信息，将尽快删除。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("九、安全措施与泄露通知");
                line("──────────────────────────────────────────────────────────────");
                line("9.1 措施：传输加密、访问控制与最小权限、令牌有效期限制、按需留痕且最短化保存。");
                line("9.2 若发生或可能发生个人信息泄露、篡改、丢失，我们将按法律要求及时通知你");
                line("    （说明泄露的信息种类、可能影响、已采取的措施、你可采取的防护建议），");
                line("    并向监管部门报告。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("十、政策更新");
                line("──────────────────────────────────────────────────────────────");
                line("10.1 处理目的、信息种类、对外提供对象发生重大变更时，我们会更新本政策、");
                line("     递增版本号，并在你下次登录前重新展示、重新取得你的同意。");
                line("10.2 版本号与生效日期见本文件开头；历史版本可向我们索取。");
                line("");
                line("──────────────────────────────────────────────────────────────");
                line("十一、联系我们");
                line("──────────────────────────────────────────────────────────────");
                line("11.1 个人信息处理者：示例科技有限公司");
                // ContactChannel is inserted here, so the contact details shown in section 11
                // always match that constant.
                line("11.2 联系方式：" + ContactChannel + "");
                line("11.3 我们将在收到你的请求后 15 个工作日内答复；若你对答复不满意，");
                line("     可向网信、市场监管等主管部门投诉举报。");
                line("");
                line("（本政策与《第三方开源组件声明》同属本软件法律文件，随安装包一并分发。）");
                return sb.ToString();
            }
        }

        /// <summary>尚未同意当前版本时弹出单独同意窗口；用户点击"同意并继续"后写入同意记录。</summary>
        public static bool EnsureConsent(Window owner)
        {
            // If consent already exists, no window is built and owner is not used at all.
            if (HasConsent) return true;

            Window w = new Window { Title = "隐私政策与个人信息保护（需你单独同意）" };
            // The window is capped at 780×660 but kept 80 units inside the work area. For example,
            // a 1366×728 work area gives 780 wide and 648 high. On very small screens MinWidth and
            // MinHeight win over these values.
            w.Width = Math.Min(780, SystemParameters.WorkArea.Width - 80);
            w.Height = Math.Min(660, SystemParameters.WorkArea.Height - 80);
            w.MinWidth = 480; w.MinHeight = 360;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Owner = owner;
            w.ShowInTaskbar = false;
            w.Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x12, 0x1A));

            Grid g = new Grid();
            // The star row takes all remaining height for the scrolling text. The auto row sizes
            // to the button bar, so the buttons stay visible however long the text is.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Only vertical scrolling is needed, because the TextBlock below wraps to the viewer's
            // width.
            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20, 16, 20, 8) };
            sv.Content = new TextBlock
            {
                Text = Text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 21,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xD5, 0xDD))
            };
            Grid.SetRow(sv, 0);
            g.Children.Add(sv);

            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 20, 16) };
            Button quit = new Button
            {
                Content = "不同意", Width = 120, Height = 32, Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand,
                Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(0x24, 0x2E, 0x3A)), BorderThickness = new Thickness(0)
            };
            // Setting DialogResult to false makes ShowDialog return false, which is treated as a
            // refusal.
            quit.Click += delegate { w.DialogResult = false; w.Close(); };
            Button accept = new Button
            {
                Content = "同意并继续", Width = 140, Height = 32, Cursor = Cursors.Hand,
                Foreground = Brushes.White, Background = new SolidColorBrush(Accent), BorderThickness = new Thickness(0)
            };
            // Only this path makes ShowDialog return true and leads to WriteConsent.
            accept.Click += delegate { w.DialogResult = true; w.Close(); };
            bar.Children.Add(quit);
            bar.Children.Add(accept);
            Grid.SetRow(bar, 1);
            g.Children.Add(bar);

            w.Content = g;
            // Closing through the title-bar button leaves DialogResult null, and "== true" maps
            // that to a refusal just like the decline button.
            bool ok = w.ShowDialog() == true;
            // The record is written only after the dialog has closed with acceptance. If the write
            // fails, the method still returns true for this run, but HasConsent will be false on
            // the next call and the dialog appears again.
            if (ok) WriteConsent();
            return ok;
        }

        /// <summary>
        /// This is a read-only view of the same text with a single close button. It neither checks
        /// nor changes the consent record, and it returns only after the window closes.
        /// </summary>
        public static void Show(Window owner)
        {
            Window w = new Window { Title = "隐私政策（V1.0）" };
            // Uses the same sizing rules and colours as the consent dialog.
            w.Width = Math.Min(780, SystemParameters.WorkArea.Width - 80);
            w.Height = Math.Min(660, SystemParameters.WorkArea.Height - 80);
            w.MinWidth = 480; w.MinHeight = 360;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Owner = owner;
            w.ShowInTaskbar = false;
            w.Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x12, 0x1A));

            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20, 16, 20, 8) };
            sv.Content = new TextBlock
            {
                Text = Text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 21,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xD5, 0xDD))
            };
            Grid.SetRow(sv, 0);
            g.Children.Add(sv);

            Button ok = new Button
            {
                Content = "我已阅读", Width = 120, Height = 32,
                Margin = new Thickness(0, 6, 20, 16), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Cursor = Cursors.Hand, Foreground = Brushes.White,
                Background = new SolidColorBrush(Accent), BorderThickness = new Thickness(0)
            };
            // DialogResult is left unset and ShowDialog's return value is ignored, so closing this
            // window has no effect on consent.
            ok.Click += delegate { w.Close(); };
            Grid.SetRow(ok, 1);
            g.Children.Add(ok);

            w.Content = g;
            w.ShowDialog();
        }

        /// <summary>
        /// The lowercase snake_case property names become the JSON keys under default serializer
        /// settings, producing an object with policy_version, accepted_at and scope. Renaming a
        /// property would make HasConsent read null for existing files, so they would count as not
        /// consented.
        /// </summary>
        private sealed class ConsentRecord
        {
            public string policy_version { get; set; }
            public string accepted_at { get; set; }
            public string scope { get; set; }
        }
    }
}
