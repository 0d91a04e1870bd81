/*
 * Shows the current account in a WPF panel. RenderAccount pulls the account from AccountService
 * and rewrites every text field, the status badge and two bar gauges from it. It runs when the
 * control loads and whenever AccountService signals a change; the change listener is registered in
 * the constructor. Numeric account fields arrive as strings and are parsed by TryParseNumber, and
 * SetGauge turns a percentage into a pair of star-sized grid columns.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Views
{
    public sealed partial class AccountPanel : System.Windows.Controls.UserControl
    {
        public AccountPanel()
        {
            InitializeComponent();
            // OnAccountChanged handles being called from a thread other than the UI thread, so the
            // listener can be raised from anywhere.
            AccountService.AddAccountChangedListener(new Action(OnAccountChanged));
        }

        /// <summary>
        /// Gives the panel its first render once the control has loaded, so the fields don't wait
        /// for a change notification.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RenderAccount();
        }

        private void OnAccountChanged()
        {
            // WPF controls may only be touched on their Dispatcher thread. Off that thread the
            // render is queued asynchronously, and this call returns without waiting for it.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RenderAccount));
                return;
            }

            RenderAccount();
        }

        /// <summary>
        /// The button stays disabled for the duration of the await, so a second click cannot start
        /// an overlapping refresh; finally re-enables it on success, failure or exception. Because
        /// the method is async void, the catch below keeps a thrown refresh error from escaping to
        /// the dispatcher.
        /// </summary>
        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            if (refreshButton != null)
            {
                refreshButton.IsEnabled = false;
            }

            try
            {
                OperationResult result = await AccountService.RefreshAccountAsync();
                if (result != null && result.succeeded)
                {
                    EventReporter.ReportWarning(StringDecoder2.ResolveString(1901883296), StringDecoder2.ResolveString(1902104705));
                }
                else
                {
                    // A null result or succeeded false lands here. For status codes 202, 209 and
                    // 210 nothing is reported; every other failure gets an error message.
                    bool accountError = result != null && (result.statusCode == 202 || result.statusCode == 209 || result.statusCode == 210);
                    if (!accountError)
                    {
                        // Uses the errorMessage from the result when there is one; a null result
                        // or an empty message falls back to a fixed text.
                        string message = result != null && !string.IsNullOrEmpty(result.errorMessage) ? result.errorMessage : StringDecoder2.ResolveString(1902104794);
                        EventReporter.ReportError(StringDecoder2.ResolveString(1901883296), message);
                    }
                }
            }
            catch (Exception ex)
            {
                EventReporter.ReportError(StringDecoder2.ResolveString(1901883296), StringDecoder2.ResolveString(1902104625) + ex.Message);
            }
            finally
            {
                if (refreshButton != null)
                {
                    refreshButton.IsEnabled = true;
                }
            }
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            ProcessLauncher.OpenPath(StringDecoder2.ResolveString(1901977246), StringDecoder2.ResolveString(1902104680), StringDecoder2.ResolveString(1902104969));
        }

        private void OnRenewClick(object sender, RoutedEventArgs e)
        {
            ProcessLauncher.OpenPath(StringDecoder2.ResolveString(1901975935), StringDecoder2.ResolveString(1902105002), StringDecoder2.ResolveString(1902105011));
        }

        /// <summary>
        /// Rebuilds every field from AccountService.GetCurrentAccount on each call, so repeated
        /// calls are harmless and nothing from an earlier render carries over. Must run on the UI
        /// thread, since it writes to controls directly.
        /// </summary>
        public void RenderAccount()
        {
            VpnAccount account = AccountService.GetCurrentAccount();

            // With no account, each field shows a placeholder, the status badge is cleared and
            // hidden, and both gauges drop to zero width.
            if (account == null)
            {
                avatarText.Text = StringDecoder2.ResolveString(1901961827);
                nameText.Text = StringDecoder2.ResolveString(1902105028);
                StatusStyler.ClearStatus(statusText);
                statusBorder.Visibility = Visibility.Collapsed;
                emailText.Text = StringDecoder2.ResolveString(1901878489);
                membershipText.Text = StringDecoder2.ResolveString(1901878489);
                expiryText.Text = StringDecoder2.ResolveString(1901878489);
                balanceText.Text = StringDecoder2.ResolveString(1901878489);
                trafficText.Text = StringDecoder2.ResolveString(1901878489);
                devicesText.Text = StringDecoder2.ResolveString(1901878489);

                SetGauge(trafficUsedColumn, trafficFreeColumn, 0.0);
                SetGauge(devicesUsedColumn, devicesFreeColumn, 0.0);
                return;
            }

            string displayName = string.IsNullOrWhiteSpace(account.username) ? StringDecoder2.ResolveString(1901878489) : account.username;
            // The avatar is the first character, upper-cased with the current culture; the length
            // check keeps Substring from throwing on an empty name.
            avatarText.Text = displayName.Length > 0 ? displayName.Substring(0, 1).ToUpper() : StringDecoder2.ResolveString(1901961827);
            nameText.Text = displayName;

            bool licensed = LicenseValidator.IsLicensed(account);
            StatusStyler.ApplyStatus(statusText, account);
            // The status border is visible only for an account that LicenseValidator rejects;
            // StatusStyler styles the text in either case.
            statusBorder.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;

            emailText.Text = string.IsNullOrWhiteSpace(account.email) ? StringDecoder2.ResolveString(1901878489) : account.email;
            // SetResourceReference ties the foreground to a resource key instead of a fixed brush,
            // so it follows later changes to that resource.
            if (account.checkmember > 0)
            {
                membershipText.Text = StringDecoder2.ResolveString(1902105081);
                membershipText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, StringDecoder2.ResolveString(1901871435));
            }
            else
            {
                membershipText.Text = StringDecoder2.ResolveString(1902104862);
                membershipText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, StringDecoder2.ResolveString(1901878455));
            }
            expiryText.Text = string.IsNullOrWhiteSpace(account.enddate) ? StringDecoder2.ResolveString(1901878489) : account.enddate;
            // The suffix is appended even when the balance falls back to the placeholder.
            balanceText.Text = (string.IsNullOrWhiteSpace(account.balance) ? StringDecoder2.ResolveString(1901971918) : account.balance) + StringDecoder2.ResolveString(1902104869);

            bool hasRemaining = TryParseNumber(account.traffic_remaining, out double remaining);
            bool hasLimit = TryParseNumber(account.traffic_limit, out double limit);
            // A numeric value is formatted by ByteFormatter, non-numeric text is shown raw, and
            // blank text shows the placeholder.
            string remainingText = hasRemaining ? ByteFormatter.FormatBytes(remaining) : (string.IsNullOrWhiteSpace(account.traffic_remaining) ? StringDecoder2.ResolveString(1901878489) : account.traffic_remaining);
            string limitText = hasLimit ? ByteFormatter.FormatBytes(limit) : account.traffic_limit;
            // With a blank limit only the remaining amount is shown; otherwise it shows remaining,
            // the separator, then the limit.
            trafficText.Text = string.IsNullOrWhiteSpace(account.traffic_limit) ? remainingText : (remainingText + StringDecoder2.ResolveString(1902112104) + limitText);

            // The first column gets the remaining-to-limit ratio: remaining 2e9 with limit 8e9
            // gives 25, so the columns become 25* and 75*. A missing, non-numeric or zero limit
            // yields 0, which also avoids dividing by zero.
            SetGauge(trafficUsedColumn, trafficFreeColumn, hasRemaining && hasLimit && limit > 0.0 ? (remaining / limit) * 100.0 : 0.0);

            // Because of short-circuiting, remaining_device is parsed only if number_device
            // parsed. A total of zero or below goes to the raw-text branch.
            if (TryParseNumber(account.number_device, out double totalDevices) && TryParseNumber(account.remaining_device, out double devices) && totalDevices > 0.0)
            {
                // Clamping into [0, total] keeps the label and the gauge consistent: 7 remaining
                // of 5 shows 5/5 and a full gauge.
                if (devices < 0.0)
                {
                    devices = 0.0;
                }

                if (devices > totalDevices)
                {
                    devices = totalDevices;
                }

                // The int casts truncate, so 2.9 shows as 2.
                devicesText.Text = ((int)devices).ToString() + StringDecoder2.ResolveString(1902112104) + ((int)totalDevices).ToString();
                SetGauge(devicesUsedColumn, devicesFreeColumn, (devices / totalDevices) * 100.0);
            }
            else
            {
                // Shows the raw strings, with the placeholder for blanks, when either count is
                // missing or not numeric.
                devicesText.Text = (string.IsNullOrWhiteSpace(account.remaining_device) ? StringDecoder2.ResolveString(1901961827) : account.remaining_device) + StringDecoder2.ResolveString(1902112104) + (string.IsNullOrWhiteSpace(account.number_device) ? StringDecoder2.ResolveString(1901961827) : account.number_device);
                SetGauge(devicesUsedColumn, devicesFreeColumn, 0.0);
            }
        }

        private static bool TryParseNumber(string text, out double n)
        {
            // Null becomes empty and fails to parse. Invariant culture with NumberStyles.Any
            // accepts thousands separators, exponents and currency symbols, so "1,024" reads as
            // 1024 whatever the machine locale.
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>
        /// Out-of-range input is clamped: 130 becomes 100, giving 100* and 0*, and -5 becomes 0.
        /// Because the two star widths sum to 100, the first column takes exactly usedPercent of
        /// the shared width.
        /// </summary>
        private static void SetGauge(ColumnDefinition usedCol, ColumnDefinition remainingCol, double usedPercent)
        {
            if (usedPercent < 0.0)
            {
                usedPercent = 0.0;
            }

            if (usedPercent > 100.0)
            {
                usedPercent = 100.0;
            }

            usedCol.Width = new GridLength(usedPercent, GridUnitType.Star);
            remainingCol.Width = new GridLength(100.0 - usedPercent, GridUnitType.Star);
        }
    }
}
