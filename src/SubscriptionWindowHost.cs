/*
 * Builds a SubscriptionWindow and attaches its callbacks: login, invoice and referral handlers
 * that each open a modal dialog owned by that window, plus a local-state cleanup method.
 */
using System.Windows;

namespace SolraFen
{
    // 订阅窗口工厂：创建 SubscriptionWindow 并注入登录、发票申请、邀请与本地缓存清理四个处理器
    internal static class SubscriptionWindowHost
    {
        internal static SubscriptionWindow Create(string server, string machineCode, string sessionToken, string? initialTab = null)
        {
            // Declared before construction so the lambdas can capture it; they only run after the
            // initializer has assigned it.
            SubscriptionWindow win = null!;
            win = new SubscriptionWindow(server, machineCode, sessionToken, initialTab)
            {
                LoginHandler = async () =>
                {
                    var lw = new LoginWindow(server, machineCode) { Owner = win };
                    if (lw.ShowDialog() != true) return false;
                    if (!lw.Succeeded || string.IsNullOrEmpty(lw.Token)) return false;
                    // Login is finished only when the dialog returned true, reported success and
                    // supplied a token.
                    return await win.FinishLoginAsync(lw.Token, lw.Nickname, null);
                },
                InvoiceHandler = () =>
                {
                    // The token is read when the handler runs, so a login done in this window is
                    // used.
                    var w = new InvoiceWindow(server, machineCode, win.CurrentSessionToken) { Owner = win };
                    w.ShowDialog();
                },
                // 返回是否领取成功
                ReferralHandler = () =>
                {
                    var w = new ReferralWindow(server, machineCode, win.CurrentSessionToken) { Owner = win };
                    w.ShowDialog();
                    // Read after the modal dialog has closed, so it reflects any redemption made
                    // there.
                    return w.Applied;
                },
                LocalStateCleanup = MainWindow.ClearPluginLocalState,
            };

            return win;
        }
    }
}
