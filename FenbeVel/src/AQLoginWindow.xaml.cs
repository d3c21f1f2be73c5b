using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Cửa sổ Đăng nhập / Đăng ký tài khoản FenbeVel.
    /// </summary>
    /// <remarks>
    /// Đặt DialogResult = true khi đăng nhập thành công.
    /// </remarks>
    public partial class AQLoginWindow : BaseAQWindow
    {
        private bool _registerMode;
        private bool _busy;
        private bool _passwordVisible;
        private string _idleButtonText;
        /// <summary>
        /// Set once the window closes, so a sign-in that finishes after the user has already closed
        /// the window does not touch it.
        /// </summary>
        private bool _closed;

        /// <summary>True nếu phiên đăng nhập vừa được thiết lập thành công.</summary>
        public bool SignedIn { get; private set; }

        /// <summary>
        /// Whichever password control is visible holds the current text; the toggle copies it
        /// across at each switch.
        /// </summary>
        private string CurrentPassword => _passwordVisible ? PasswordPlain.Text ?? string.Empty : PasswordBox.Password ?? string.Empty;

        public AQLoginWindow()
        {
            InitializeComponent();
            Closed += (s, e) => _closed = true;
            // Pre-fills the email from the last saved session; the Loaded handler then moves focus
            // to the first field still empty.
            EmailBox.Text = AObveTixStore.LoadSession()?.Email ?? string.Empty;
            Loaded += (s, e) =>
            {
                if (string.IsNullOrEmpty(EmailBox.Text))
                {
                    EmailBox.Focus();
                }
                else
                {
                    PasswordBox.Focus();
                }
            };
        }

        private async void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            string email = EmailBox.Text?.Trim() ?? string.Empty;
            string password = CurrentPassword;
            // The email is trimmed, but the password is checked only for being empty, so a
            // password of spaces is allowed.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            {
                ShowStatus("Vui lòng nhập email và mật khẩu.", isError: true);
                return;
            }

            SetBusy(true);
            try
            {
                if (_registerMode)
                {
                    await DoRegisterAsync(email, password);
                }
                else
                {
                    await DoSignInAsync(email, password);
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        // ========================================================== ĐĂNG NHẬP

        private async Task DoSignInAsync(string email, string password)
        {
            // Nếu người dùng đã chọn một máy trong danh sách (lần trước bị chặn vì
            // vượt hạn mức) thì gỡ đúng máy đó trong cùng lần đăng nhập này.
            string deviceToRevoke = (DeviceList.SelectedItem as DeviceRow)?.Id;

            // A null deviceToRevoke is a plain sign-in; with a selection, the server is asked to
            // remove that device as part of the same attempt.
            AQApiResult<AQTokenPair> result = await AObveTix.SignInAsync(email, password, deviceToRevoke);
            if (result.Ok)
            {
                SignedIn = true;
                if (!_closed)
                {
                    // Setting DialogResult on a window that has already closed would throw, hence
                    // the _closed check; SignedIn is still set for PromptSignIn to read.
                    DialogResult = true;
                    Close();
                }
                return;
            }

            // The window is gone, so there is nothing left to show the error in.
            if (_closed)
            {
                return;
            }

            // Vượt hạn mức máy ⇒ hiện danh sách máy để chọn gỡ.
            if (result.IsDeviceLimit && result.Devices != null && result.Devices.Count > 0)
            {
                ShowDevicePicker(result.Devices);
                // ShowDevicePicker changes the button label while busy; SetBusy(false) puts that
                // label back when the click finishes.
                ShowStatus(result.ErrorMessage, isError: true);
                return;
            }

            ShowStatus(result.ErrorMessage, isError: true);
            // The Forbidden status is taken to mean an unverified email; SetBusy(true) hides this
            // link again at the start of the next request.
            if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // 403 ⇒ cho gửi lại email xác thực ngay tại đây.
                ResendPanel.Visibility = Visibility.Visible;
            }
        }

        private async void OnResendClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            string email = EmailBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowStatus("Nhập email của bạn vào ô phía trên rồi bấm lại.", isError: true);
                return;
            }

            SetBusy(true);
            try
            {
                using AObveTixClient client = new AObveTixClient();
                AQApiResult<string> result = await client.ResendVerificationAsync(email);
                ShowStatus(
                    result.Ok
                        ? "Đã gửi lại email xác thực tới " + email + ".\nKiểm tra cả hộp thư rác nếu không thấy."
                        : result.ErrorMessage,
                    isError: !result.Ok);
            }
            finally
            {
                SetBusy(false);
            }
        }

        // ====== Hiện / ẩn mật khẩu (chỉ đổi control nào đang hiển thị, không mất nội dung) ======

        private void OnTogglePasswordClick(object sender, RoutedEventArgs e)
        {
            _passwordVisible = !_passwordVisible;
            if (_passwordVisible)
            {
                // Copies the text so that switching controls keeps what was typed.
                PasswordPlain.Text = PasswordBox.Password;
                PasswordPlain.Visibility = Visibility.Visible;
                PasswordBox.Visibility = Visibility.Collapsed;
                TogglePasswordButton.Content = "Ẩn";
                PasswordPlain.Focus();
                // Places the caret at the end so typing goes on after the existing text.
                PasswordPlain.CaretIndex = PasswordPlain.Text.Length;
            }
            else
            {
                PasswordBox.Password = PasswordPlain.Text;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordPlain.Visibility = Visibility.Collapsed;
                TogglePasswordButton.Content = "Hiện";
                PasswordBox.Focus();
            }
        }

        // ========================================================== ĐĂNG KÝ

        private async Task DoRegisterAsync(string email, string password)
        {
            using AObveTixClient client = new AObveTixClient();
            AQApiResult<string> result = await client.RegisterAsync(
                email,
                password,
                FullNameBox.Text?.Trim(),
                PhoneBox.Text?.Trim());

            if (!result.Ok)
            {
                ShowStatus(result.ErrorMessage, isError: true);
                return;
            }

            // Không dùng được license cho tới khi bấm link trong email,
            // nên không tự đăng nhập thay — đưa người dùng về lại màn hình đăng nhập.
            ShowStatus(
                "Đã gửi email xác thực tới " + email + ".\nVui lòng mở email và bấm vào link để kích hoạt tài khoản, sau đó quay lại đây đăng nhập.",
                isError: false);
            // Clears register mode, the device picker and the resend link. The success message
            // stays because ShowStatus ran before it.
            SetMode(registerMode: false);
        }

        // ========================================================== QUÊN MẬT KHẨU

        private async void OnForgotClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            string email = EmailBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowStatus("Nhập email của bạn vào ô phía trên rồi bấm lại.", isError: true);
                EmailBox.Focus();
                return;
            }

            SetBusy(true);
            try
            {
                using AObveTixClient client = new AObveTixClient();
                AQApiResult<string> result = await client.ForgotPasswordAsync(email);

                // Thông báo chung — không lộ email có tồn tại hay không.
                ShowStatus(
                    result.Ok
                        ? "Nếu địa chỉ này có tài khoản, chúng tôi đã gửi link đặt lại mật khẩu."
                        : result.ErrorMessage,
                    isError: !result.Ok);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void OnSwitchModeClick(object sender, RoutedEventArgs e)
        {
            // Switching modes also hides the device list, so a device picked in the earlier
            // attempt is not removed by mistake.
            SetMode(!_registerMode);
        }

        private void OnLaterClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            Close();
        }

        private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !_busy)
            {
                Close();
            }
        }

        // ========================================================== GIAO DIỆN

        private void SetMode(bool registerMode)
        {
            _registerMode = registerMode;
            TitleText.Text = registerMode ? "Đăng ký tài khoản FenbeVel" : "Đăng nhập FenbeVel";
            SubtitleText.Text = registerMode
                ? "Tài khoản mới được dùng thử toàn bộ công cụ."
                : "Đăng nhập để sử dụng các công cụ FenbeVel trên máy này.";
            SetPrimaryLabel(registerMode ? "Đăng ký" : "Đăng nhập");
            RegisterFields.Visibility = registerMode ? Visibility.Visible : Visibility.Collapsed;
            SwitchHint.Text = registerMode ? "Đã có tài khoản?" : "Chưa có tài khoản?";
            SwitchLinkText.Text = registerMode ? "Đăng nhập" : "Đăng ký";

            // Danh sách máy chỉ có nghĩa với lần thử đăng nhập trước đó.
            DevicePanel.Visibility = Visibility.Collapsed;
            // Clearing ItemsSource drops the selection, so the next sign-in sends no device to
            // remove.
            DeviceList.ItemsSource = null;

            // Ẩn dòng gửi lại email xác thực.
            ResendPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>Danh sách máy đang gắn với tài khoản, lấy từ lần đăng nhập bị chặn vì vượt hạn mức gần nhất.</summary>
        private void ShowDevicePicker(IEnumerable<AQDeviceDto> devices)
        {
            DeviceList.ItemsSource = devices.Select(d => new DeviceRow
            {
                Id = d.Id,
                Display = (d.MachineName ?? "(không rõ tên)") + "   —   lần cuối: " + FormatLastSeen(d.LastSeenAt),
            }).ToList();
            DevicePanel.Visibility = Visibility.Visible;
            // Reached while busy, so this label is saved and shown when the request finishes.
            SetPrimaryLabel("Gỡ máy đã chọn và đăng nhập");
        }

        /// <summary>
        /// Đặt nhãn nút theo mode. Lúc đang gọi API thì giữ "Đang kết nối..." và chỉ
        /// ghi lại nhãn sẽ hiển thị khi xong (xem SetBusy).
        /// </summary>
        private void SetPrimaryLabel(string label)
        {
            if (_busy)
            {
                // SetBusy(false) puts this label back; setting Content now would be overwritten by
                // the saved label.
                _idleButtonText = label;
                return;
            }
            PrimaryButton.Content = label;
        }

        /// <summary>ISO-8601 UTC ⇒ giờ địa phương, dễ đọc.</summary>
        private static string FormatLastSeen(string isoUtc)
        {
            if (DateTimeOffset.TryParse(isoUtc, out DateTimeOffset value))
            {
                return value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            }
            return isoUtc ?? "?";
        }

        private void ShowStatus(string message, bool isError)
        {
            StatusText.Text = message ?? string.Empty;
            StatusText.Foreground = isError
                ? System.Windows.Media.Brushes.Firebrick
                : System.Windows.Media.Brushes.SeaGreen;
            StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            PrimaryButton.IsEnabled = !busy;
            LaterButton.IsEnabled = !busy;
            EmailBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;
            PasswordPlain.IsEnabled = !busy;
            RegisterFields.IsEnabled = !busy;
            Cursor = busy ? Cursors.Wait : null;

            if (busy)
            {
                ResendPanel.Visibility = Visibility.Collapsed;
                // Saves the current label so it can be put back; SetPrimaryLabel may replace it
                // while the request runs.
                _idleButtonText = PrimaryButton.Content as string;
                PrimaryButton.Content = "Đang kết nối...";
                // Clears the old message so a stale error does not sit beside the new request.
                ShowStatus(null, isError: false);
            }
            else if (_idleButtonText != null)
            {
                PrimaryButton.Content = _idleButtonText;
                // Reset so a later SetBusy(false) with no request running does not restore a stale
                // label.
                _idleButtonText = null;
            }
        }

        /// <summary>
        /// Tiện ích cho code ngoài: mở form đăng nhập và trả true nếu thành công.
        /// </summary>
        public static bool PromptSignIn()
        {
            AQLoginWindow window = new AQLoginWindow();
            // Forces sign-in mode and an empty device picker, whatever the constructor left.
            window.SetMode(registerMode: false);
            window.ShowDialog();
            // Uses SignedIn instead of the ShowDialog result because the window may close before
            // the sign-in finishes, and then DialogResult is never set.
            return window.SignedIn;
        }

        private sealed class DeviceRow
        {
            public string Id { get; set; }
            public string Display { get; set; }
        }
    }
}
