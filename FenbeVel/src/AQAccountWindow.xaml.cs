/*
 * Shows the signed-in account's license details, lists the devices tied to the account, and lets
 * the user remove a device or sign out. The constructor fills the license fields at once from
 * AObveTix.Current. When the window loads, a background refresh runs, the fields are redrawn, and
 * the device list is fetched with an access token through AObveTixClient. All handlers share the
 * _busy flag, set through SetBusy. While it is true the buttons are disabled, and revoke,
 * sign-out, close and Escape return without acting, so no new action can start while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Thông tin tài khoản + quản lý thiết bị + đăng xuất.
    /// </summary>
    public partial class AQAccountWindow : BaseAQWindow
    {
        /// <summary>
        /// True while a server call is awaited. The click and key handlers check it, and SetBusy
        /// keeps it in step with the enabled state of the buttons.
        /// </summary>
        private bool _busy;

        public AQAccountWindow()
        {
            InitializeComponent();

            // Hiển thị ngay khi mở, rồi làm mới nền và tải danh sách thiết bị.
            ShowLicenseInfo();
            // Loaded fires after the window appears, so the cached license shows first and the
            // refresh overwrites it later. The lambda is async so the UI thread is not held while
            // waiting.
            Loaded += async (s, e) => await RefreshAllAsync();
        }

        // ========================================================== DỮ LIỆU

        private async System.Threading.Tasks.Task RefreshAllAsync()
        {
            SetBusy(true);
            // A failed refresh is only logged. The window still redraws from whatever
            // AObveTix.Current holds and still tries to load the devices.
            try
            {
                // Làm mới nền trước để hạn mức / tools / plan hiển thị mới nhất.
                await AObveTix.RefreshInBackgroundAsync(true);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQAccountWindow: làm mới license thất bại.", ex);
            }
            finally
            {
                // Busy is cleared here because LoadDevicesAsync sets and clears it on its own.
                SetBusy(false);
            }
            // Redrawn after the refresh so the plan, expiry and tool counts come from the newest
            // payload.
            ShowLicenseInfo();
            await LoadDevicesAsync();
        }

        /// <summary>
        /// Hiển thông tin license hiện tại. Lấy từ <see cref="AObveTix.Current"/>.
        /// </summary>
        private void ShowLicenseInfo()
        {
            AObveTixPayload license = AObveTix.Current;

            if (license == null)
            {
                // Chưa có payload hiệu lực: còn session thì hiển email, còn không thì thông báo.
                var session = AObveTixStore.LoadSession();
                EmailText.Text = session?.Email ?? "(chưa đăng nhập)";
                PlanText.Text = "Không xác định";
                ExpiryText.Text = "—";
                ToolsText.Text = "—";
                ShowNotice("Chưa lấy được thông tin bản quyền. Kiểm tra kết nối mạng rồi thử lại.");
                return;
            }

            EmailText.Text = license.Email;
            PlanText.Text = license.PlanName ?? license.Plan;

            if (license.LicenseExpiresAt.HasValue)
            {
                DateTimeOffset expires = license.LicenseExpiresAt.Value.ToLocalTime();
                // Days are rounded up. For example, 2.3 days left shows "còn 3 ngày", while 0.4
                // days overdue gives Ceiling(-0.4) = 0, which is not above zero and shows the
                // expired text.
                int daysLeft = (int)Math.Ceiling((expires - DateTimeOffset.Now).TotalDays);
                ExpiryText.Text = daysLeft > 0
                    ? $"{expires:dd/MM/yyyy}  (còn {daysLeft} ngày)"
                    : $"{expires:dd/MM/yyyy}  (đã hết hạn)";
            }
            else
            {
                ExpiryText.Text = "Không thời hạn";
            }

            // Tools entries whose Value is true count as unlocked. A null Tools collection shows 0
            // / 0.
            int unlocked = license.Tools?.Count(t => t.Value) ?? 0;
            int total = license.Tools?.Count ?? 0;
            ToolsText.Text = $"Mở {unlocked} / {total} công cụ";

            if (!string.IsNullOrWhiteSpace(license.Notice))
            {
                ShowNotice(license.Notice);
            }
            else
            {
                // The notice is hidden explicitly because an earlier call, such as the no-license
                // branch before the refresh, may have made it visible.
                NoticeText.Visibility = Visibility.Collapsed;
            }
        }

        private async System.Threading.Tasks.Task LoadDevicesAsync()
        {
            SetBusy(true);
            try
            {
                string accessToken = await AObveTix.GetAccessTokenAsync();
                // Without a token, no request is sent and the list shown before stays as it was.
                if (string.IsNullOrEmpty(accessToken))
                {
                    ShowStatus("Không kết nối được máy chủ. Danh sách máy không tải được.", isError: true);
                    return;
                }

                using AObveTixClient client = new AObveTixClient();
                AQApiResult<List<AQDeviceDto>> result =
                    await client.ListDevicesAsync(accessToken, CancellationToken.None);

                // A failed request shows the server's error message and leaves the previous list
                // in place.
                if (!result.Ok)
                {
                    ShowStatus(result.ErrorMessage, isError: true);
                    return;
                }

                string thisFingerprint = AQMachineId.Fingerprint;
                string thisMachine = AQMachineId.MachineName;
                DeviceList.ItemsSource = result.Value.Select(d =>
                {
                    // A row counts as this machine when its machine name equals the local name,
                    // ignoring case. That flag picks the revoke prompt and decides whether
                    // revoking signs out.
                    bool isThis = string.Equals(d.MachineName, thisMachine, StringComparison.OrdinalIgnoreCase);
                    return new DeviceRow
                    {
                        Id = d.Id,
                        IsThisMachine = isThis,
                        Display = (d.MachineName ?? "(không rõ tên)")
                                  + (isThis ? "   ← máy này" : string.Empty)
                                  + "   —   lần cuối: " + FormatLastSeen(d.LastSeenAt),
                    };
                }).ToList();

                // A successful load clears any earlier status text.
                ShowStatus(null, false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        // ========================================================== SỰ KIỆN

        private async void OnRevokeClick(object sender, RoutedEventArgs e)
        {
            // An async void handler can be clicked again while it awaits, so the busy flag drops
            // repeat clicks.
            if (_busy)
            {
                return;
            }
            if (DeviceList.SelectedItem is not DeviceRow selected)
            {
                ShowStatus("Chọn một máy trong danh sách trước.", isError: true);
                return;
            }

            string prompt = selected.IsThisMachine
                ? "Đây là máy bạn đang dùng. Gỡ máy này sẽ đăng xuất bạn ngay lập tức.\n\nTiếp tục?"
                : "Gỡ máy này khỏi tài khoản? Máy đó sẽ bị đăng xuất ngay.";
            if (!AQMessageBox.ShowQuestion(prompt, "Xác nhận"))
            {
                return;
            }

            SetBusy(true);
            try
            {
                string accessToken = await AObveTix.GetAccessTokenAsync();
                using (AObveTixClient client = new AObveTixClient())
                {
                    AQApiResult<string> result =
                        await client.RevokeDeviceAsync(accessToken, selected.Id, CancellationToken.None);

                    if (!result.Ok)
                    {
                        ShowStatus(result.ErrorMessage, isError: true);
                        return;
                    }
                }

                // Removing the current machine signs out locally and closes the window instead of
                // reloading the list.
                if (selected.IsThisMachine)
                {
                    // Gỡ chính máy này ⇒ đăng xuất rồi đóng cửa sổ.
                    await AObveTix.SignOutAsync();
                    Close();
                    return;
                }

                // LoadDevicesAsync clears the status on success, so the confirmation must be set
                // after it to stay visible.
                await LoadDevicesAsync();
                ShowStatus("Đã gỡ máy khỏi tài khoản.", isError: false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            if (!AQMessageBox.ShowQuestion(
                    "Đăng xuất khỏi FenbeVel trên máy này?\n\nCác công cụ trả phí sẽ bị khoá cho tới khi bạn đăng nhập lại.",
                    "Xác nhận"))
            {
                return;
            }

            SetBusy(true);
            try
            {
                await AObveTix.SignOutAsync();
                // Close runs only if sign-out completes. If it throws, the window stays open and
                // finally resets busy.
                Close();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                Close();
            }
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !_busy)
            {
                Close();
            }
        }

        // ========================================================== TIỆN ÍCH

        /// <summary>ISO-8601 UTC ⇒ giờ địa phương, dễ đọc.</summary>
        private static string FormatLastSeen(string isoUtc)
        {
            // A value that does not parse is shown as given, and a null value shows "?".
            if (DateTimeOffset.TryParse(isoUtc, out DateTimeOffset value))
            {
                return value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            }
            return isoUtc ?? "?";
        }

        private void ShowNotice(string message)
        {
            NoticeText.Text = message;
            NoticeText.Visibility = Visibility.Visible;
        }

        private void ShowStatus(string message, bool isError)
        {
            // A null or empty message hides the status line. isError only picks the colour.
            StatusText.Text = message ?? string.Empty;
            StatusText.Foreground = isError
                ? System.Windows.Media.Brushes.Firebrick
                : System.Windows.Media.Brushes.SeaGreen;
            StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            RevokeButton.IsEnabled = !busy;
            SignOutButton.IsEnabled = !busy;
            CloseButton.IsEnabled = !busy;
            // A null cursor removes the window's own override, so the normal cursor returns.
            Cursor = busy ? Cursors.Wait : null;
        }

        /// <summary>
        /// Row bound to the device list. Id is passed to the revoke call, Display is the text
        /// shown, and IsThisMachine chooses the prompt and whether revoking signs out.
        /// </summary>
        private sealed class DeviceRow
        {
            public string Id { get; set; }
            public string Display { get; set; }
            public bool IsThisMachine { get; set; }
        }
    }
}
