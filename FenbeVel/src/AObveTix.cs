using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeVel
{
    /// <summary>
    /// AObveTix — orchestrator tĩnh cho toàn bộ vòng đời license của FenbeVel:
    /// đăng nhập → giữ phiên (access token trong bộ nhớ + cache) → làm mới
    /// manifest định kỳ → cho phép hoặc chặn từng lệnh theo quyền của gói.
    ///
    /// Mọi thao tác đăng nhập / đăng xuất / refresh đều đi qua <see cref="_sessionOperations"/>
    /// để chúng chạy tuần tự, không chồng lên nhau.
    ///
    /// Changed và ShowMessage có thể chạy trên luồng phụ — subscriber phải
    /// tự dispatch (ví dụ Dispatcher.Invoke) trước khi chạm vào UI hoặc API Revit.
    ///
    /// Sau <see cref="StopPeriodicRefresh"/>, mọi thao tác đăng nhập/làm mới đều trả về thất bại.
    /// </summary>
    public static class AObveTix
    {
        /// <summary>
        /// Guards _state, _payload, _accessToken, _refreshInFlight, _refreshTimer, _stopped and
        /// _observedUtc. Nothing here waits on the network or on _sessionOperations while holding
        /// it, so the timer, commands and sign-in can all take it briefly.
        /// </summary>
        private static readonly object _lock = new object();
        private static AObveTixState _state = AObveTixState.Unknown;
        private static AObveTixPayload _payload;
        private static string _revitVersion = "2027";
        private static string _accessToken;
        private static Task _refreshInFlight;
        private static Timer _refreshTimer;

        /// <summary>Thao tác đăng nhập / đăng xuất / làm mới phiên — tuần tự hoá toàn phần.</summary>
        private static readonly SemaphoreSlim _sessionOperations = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by StopPeriodicRefresh and cleared only by Initialize. RefreshInBackgroundAsync,
        /// RefreshCoreAsync, Apply and SignInSessionAsync each check it, so a request already in
        /// flight cannot bring the session back to Active after shutdown.
        /// </summary>
        private static bool _stopped;

        /// <summary>Mốc thời gian UTC cao nhất đã quan sát trong phiên (phát hiện lùi đồng hồ).</summary>
        private static DateTimeOffset _observedUtc;

        /// <summary>Hiển thị popup đăng nhập; trả về true nếu đăng nhập thành công.</summary>
        public static Func<bool> SignInPrompt { get; set; }

        /// <summary>Báo thông báo cho người dùng; nếu chưa gán thì ghi log.</summary>
        public static Action<string> ShowMessage { get; set; }

        public static event Action Changed;

        /// <summary>
        /// Trạng thái hiệu lực, điều chỉnh lại theo đồng hồ máy tại thời điểm đọc:
        /// manifest Active mà quá hạn ngay bây giờ (hoặc đồng hồ bị lùi) trả về
        /// <see cref="AObveTixState.GraceExpired"/>. Cơ chế này giúp FenbeVel tự khoá
        /// ngay cả khi timer bị dừng.
        /// </summary>
        public static AObveTixState State
        {
            get { lock (_lock) { ExpireInMemoryNoLock(); return _state; } }
        }

        /// <summary>
        /// Điều chỉnh trạng thái trong bộ nhớ (PHẢI giữ _lock): quá hạn đồng hồ, hoặc
        /// đồng hồ bị lùi — máy có thể bị kéo ngày lùi để kéo dài cửa sổ offline.
        /// </summary>
        private static void ExpireInMemoryNoLock()
        {
            // Runs on every read of State and IsAllowed, so expiry takes effect even when no timer
            // tick or refresh happens.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The five minutes of slack absorb small clock corrections. For example, with the
            // high-water mark at 10:00 UTC, a read at 09:57 passes, but a read at 09:54 counts as
            // rollback.
            bool clockWentBackwards = _observedUtc != default &&
                                      now < _observedUtc - TimeSpan.FromMinutes(5);
            // The mark only ever moves forward, so winding the clock back and then forward again
            // cannot lower it.
            if (now > _observedUtc)
            {
                _observedUtc = now;
            }

            // Only Active is downgraded. SignedOut and GraceExpired stay as they are, and the
            // payload is dropped so Current and Email stop returning stale data.
            if (_state == AObveTixState.Active &&
                (clockWentBackwards || !AObveTixManifest.IsWithinOfflineWindow(_payload, now)))
            {
                _payload = null;
                _state = AObveTixState.GraceExpired;
            }
        }

        /// <summary>Dừng mọi tác vụ nền — gọi khi Revit đóng hoặc FenbeVel bị gỡ (không revoke server).</summary>
        public static void StopPeriodicRefresh()
        {
            lock (_lock)
            {
                // PeriodicRefresh checks _refreshTimer for null under the same lock, so a tick
                // that has already been queued becomes a no-op once this runs.
                _refreshTimer?.Dispose();
                _refreshTimer = null;
                _stopped = true;
            }
        }

        /// <summary>
        /// Timer định kỳ — KHÔNG đụng Revit API. Cập nhật bộ nhớ trong một khối đồng bộ,
        /// rồi mới làm mới phiên mà không giữ khoá.
        /// </summary>
        private static async void PeriodicRefresh(object state)
        {
            // This is async void, so an exception that escaped here would be unobserved on a pool
            // thread. Everything is caught and logged instead.
            try
            {
                lock (_lock)
                {
                    if (_refreshTimer == null)
                    {
                        return;
                    }

                    ExpireInMemoryNoLock();
                }

                // Raised outside the lock because subscribers may read State or Current, which
                // take the lock again.
                RaiseChanged();
                // The refresh is forced so the server is contacted every RefreshInterval, whatever
                // ShouldRefresh says.
                await RefreshInBackgroundAsync(force: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AObveTix: periodic refresh failed.", ex);
            }
        }

        /// <summary>Manifest hiện tại — chỉ giá trị khi <see cref="State"/> == Active.</summary>
        public static AObveTixPayload Current { get { lock (_lock) { return _payload; } } }

        /// <summary>Đã có phiên đăng nhập (kể cả hết grace — phải đăng nhập lại mới dùng được).</summary>
        public static bool IsSignedIn { get { return State != AObveTixState.SignedOut && State != AObveTixState.Unknown; } }

        public static string Email { get { lock (_lock) { return _payload?.Email; } } }

        /// <summary>Gọi MỘT lần khi FenbeVel khởi động — nạp cache, dựng đồng hồ làm mới.</summary>
        public static void Initialize(string revitVersion)
        {
            lock (_lock)
            {
                // A null version falls back to the same default the field starts with.
                _revitVersion = revitVersion ?? "2027";
                _stopped = false;
                // Seeds rollback detection from this moment. The persisted high-water mark is
                // checked separately in LoadFromCacheNoLock.
                _observedUtc = DateTimeOffset.UtcNow;
                LoadFromCacheNoLock();
                // A second Initialize replaces the timer instead of leaving two running.
                _refreshTimer?.Dispose();
                // The first tick comes one RefreshInterval (4 h) after start, not at once. Startup
                // relies on the cache alone.
                _refreshTimer = new Timer(PeriodicRefresh, null, AObveTixConfig.RefreshInterval, AObveTixConfig.RefreshInterval);
            }

            RaiseChanged();
        }

        private static void LoadFromCacheNoLock()
        {
            AQSignedManifest signed = AObveTixStore.LoadManifest();
            if (signed == null)
            {
                _payload = null;
                // If a session exists but there is no manifest, the refresh token may still work.
                // GraceExpired makes Require try a refresh rather than show the sign-in prompt.
                _state = AObveTixStore.LoadSession() != null ? AObveTixState.GraceExpired : AObveTixState.SignedOut;
                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset? clockHighWater = AObveTixStore.LoadClockHighWater();
            // The persisted check allows one hour of slack, wider than the five minutes used in
            // memory. If the clock is earlier than the mark by more than that, the cached manifest
            // is not trusted and an online check is required.
            if (clockHighWater.HasValue && now < clockHighWater.Value - TimeSpan.FromHours(1))
            {
                AQLogger.Warn("AObveTix: đồng hồ máy đang sớm hơn mốc đã ghi nhận — yêu cầu kiểm tra online.");
                _payload = null;
                _state = AObveTixState.GraceExpired;
                return;
            }

            AQManifestStatus status = AObveTixManifest.Verify(signed, AQMachineId.Fingerprint, now, out AObveTixPayload payload);
            switch (status)
            {
                case AQManifestStatus.Valid:
                    _payload = payload;
                    _state = AObveTixState.Active;
                    // Advances the persisted mark only after a valid manifest has been accepted.
                    AObveTixStore.BumpClockHighWater(now);
                    break;
                case AQManifestStatus.Expired:
                    _payload = null;
                    _state = AObveTixState.GraceExpired;
                    break;
                // Any status other than Valid or Expired wipes the whole store, including the
                // session, so the user must sign in again.
                default:
                    AQLogger.Warn($"AObveTix: cache không hợp lệ ({status}), xoá và yêu cầu đăng nhập lại.");
                    AObveTixStore.ClearAll();
                    _payload = null;
                    _state = AObveTixState.SignedOut;
                    break;
            }
        }

        // ---------------------------------------------------------------- auth

        /// <summary>
        /// Làm mới manifest khi: force, trạng thái không phải Active, hoặc đã tới hạn làm mới
        /// (<see cref="AObveTixManifest.ShouldRefresh"/>).
        /// </summary>
        public static Task RefreshInBackgroundAsync(bool force = false)
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    return Task.CompletedTask;
                }

                // Concurrent callers share the refresh already running, even when they asked for
                // force.
                if (_refreshInFlight != null && !_refreshInFlight.IsCompleted)
                {
                    return _refreshInFlight;
                }

                // Without force, an Active state skips the network until ShouldRefresh says a
                // refresh is due.
                if (!force && _state == AObveTixState.Active && !AObveTixManifest.ShouldRefresh(_payload, DateTimeOffset.UtcNow))
                {
                    return Task.CompletedTask;
                }

                // Task.Run keeps the HTTP work off the caller's thread. Require blocks on this
                // task with GetResult, so running it on the caller's context could deadlock.
                _refreshInFlight = Task.Run<bool>(() => RefreshCoreAsync());
                return _refreshInFlight;
            }
        }

        private static async Task<bool> RefreshCoreAsync()
        {
            // Waits behind any sign-in or sign-out in progress, so a refresh never works from a
            // session that is being replaced.
            await _sessionOperations.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_lock)
                {
                    // Checked again after the wait, because Stop may have been called while this
                    // was queued.
                    if (_stopped)
                    {
                        return false;
                    }
                }

                return await RefreshSessionAsync().ConfigureAwait(false);
            }
            finally
            {
                _sessionOperations.Release();
            }
        }

        private static async Task<bool> RefreshSessionAsync()
        {
            AObveTixStore.AQSession session = AObveTixStore.LoadSession();
            if (session == null)
            {
                SetSignedOut();
                return false;
            }

            using (AObveTixClient client = new AObveTixClient())
            {
                // Thử manifest bằng access token còn trong bộ nhớ — tiết kiệm một lần refresh.
                string cachedToken;
                lock (_lock) { cachedToken = _accessToken; }

                if (!string.IsNullOrEmpty(cachedToken))
                {
                    AQApiResult<AQSignedManifest> direct = await client.GetManifestAsync(cachedToken).ConfigureAwait(false);
                    if (direct.Ok)
                    {
                        return Apply(direct.Value);
                    }

                    // Any HTTP status other than a network failure falls through to the refresh
                    // token.
                    if (direct.IsNetworkFailure)
                    {
                        return false; // offline — giữ cache + grace
                    }
                }

                AQApiResult<AQTokenPair> refresh = await client.RefreshAsync(session.RefreshToken).ConfigureAwait(false);
                if (!refresh.Ok)
                {
                    if (refresh.IsNetworkFailure)
                    {
                        return false; // offline — giữ cache + grace
                    }

                    // Máy chủ từ chối phiên — phải đăng nhập lại.
                    AQLogger.Warn("AObveTix: máy chủ từ chối phiên đăng nhập — yêu cầu đăng nhập lại.");
                    AObveTixStore.ClearAll();
                    SetSignedOut();
                    return false;
                }

                // The refresh token is saved at once, before the manifest is fetched. A later
                // network failure then still leaves the new token on disk.
                AObveTixStore.SaveSession(refresh.Value.Email ?? session.Email, refresh.Value.RefreshToken);
                lock (_lock) { _accessToken = refresh.Value.AccessToken; }

                AQApiResult<AQSignedManifest> manifest = await client.GetManifestAsync(refresh.Value.AccessToken).ConfigureAwait(false);
                if (manifest.Ok)
                {
                    return Apply(manifest.Value);
                }

                // A network failure here keeps the cache and grace. Any HTTP error clears
                // everything.
                if (!manifest.IsNetworkFailure)
                {
                    // Máy chủ trả lỗi trên manifest (không phải lỗi mạng) — coi như phiên bị huỷ.
                    AObveTixStore.ClearAll();
                    SetSignedOut();
                }

                return false;
            }
        }

        /// <summary>
        /// Kiểm chữ ký + thời hạn trước khi nhận. Lưu cache rồi cập nhật
        /// bộ nhớ trong cùng một lần giữ khoá.
        /// </summary>
        private static bool Apply(AQSignedManifest signed)
        {
            // The same time value drives verification, the persisted mark and _observedUtc, so all
            // three agree.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            AQManifestStatus verified = AObveTixManifest.Verify(signed, AQMachineId.Fingerprint, now, out AObveTixPayload payload);
            // A manifest that fails verification leaves the current state and cache as they are.
            if (verified != AQManifestStatus.Valid)
            {
                AQLogger.Error($"AObveTix: manifest từ máy chủ không hợp lệ ({verified}).");
                return false;
            }

            lock (_lock)
            {
                if (_stopped)
                {
                    return false;
                }

                // The store is written inside the lock so the saved manifest and the in-memory
                // payload cannot diverge with a concurrent Stop or sign-out.
                AObveTixStore.SaveManifest(signed);
                AObveTixStore.BumpClockHighWater(now);
                _observedUtc = now;
                _payload = payload;
                _state = AObveTixState.Active;
            }

            RaiseChanged();
            return true;
        }

        private static void SetSignedOut()
        {
            lock (_lock)
            {
                _payload = null;
                _accessToken = null;
                _state = AObveTixState.SignedOut;
            }

            RaiseChanged();
        }

        /// <summary>Đăng nhập. Nếu <paramref name="replaceDeviceId"/> != null → thay máy.</summary>
        public static async Task<AQApiResult<AQTokenPair>> SignInAsync(string email, string password, string replaceDeviceId = null)
        {
            await _sessionOperations.WaitAsync().ConfigureAwait(false);
            try
            {
                return await SignInSessionAsync(email, password, replaceDeviceId).ConfigureAwait(false);
            }
            finally
            {
                _sessionOperations.Release();
            }
        }

        private static async Task<AQApiResult<AQTokenPair>> SignInSessionAsync(string email, string password, string replaceDeviceId)
        {
            string revitVersion;
            // Read under the lock because Initialize may change it.
            lock (_lock) { revitVersion = _revitVersion; }

            using (AObveTixClient client = new AObveTixClient())
            {
                AQApiResult<AQTokenPair> login = await client.LoginAsync(email, password, revitVersion, replaceDeviceId).ConfigureAwait(false);
                if (!login.Ok)
                {
                    return login;
                }

                lock (_lock)
                {
                    if (_stopped)
                    {
                        return AQApiResult<AQTokenPair>.Failure(null, "FenbeVel đang đóng.");
                    }

                    // Phiên mới — xoá cache cũ trước khi lưu phiên.
                    AObveTixStore.ClearAll();
                    AObveTixStore.SaveSession(login.Value.Email ?? email, login.Value.RefreshToken);
                    _accessToken = login.Value.AccessToken;
                    _payload = null;
                    // State is GraceExpired, not Active, until Apply accepts a manifest. If the
                    // fetch below fails, Require will retry it with the saved session.
                    _state = AObveTixState.GraceExpired;
                }

                RaiseChanged();

                AQApiResult<AQSignedManifest> manifest = await client.GetManifestAsync(login.Value.AccessToken).ConfigureAwait(false);
                if (!manifest.Ok)
                {
                    // The tokens are already saved when this failure is returned.
                    return AQApiResult<AQTokenPair>.Failure(manifest.StatusCode, manifest.ErrorMessage);
                }

                if (!Apply(manifest.Value))
                {
                    return AQApiResult<AQTokenPair>.Failure(null, "Máy chủ cấp license không hợp lệ. Có thể phiên bản FenbeVel này đã cũ — vui lòng cập nhật.");
                }

                return login;
            }
        }

        public static async Task SignOutAsync()
        {
            await _sessionOperations.WaitAsync().ConfigureAwait(false);
            try
            {
                await SignOutSessionAsync().ConfigureAwait(false);
            }
            finally
            {
                _sessionOperations.Release();
            }
        }

        private static async Task SignOutSessionAsync()
        {
            // The session is loaded before ClearAll so its refresh token can still be sent to
            // logout.
            AObveTixStore.AQSession session = AObveTixStore.LoadSession();
            AObveTixStore.ClearAll();
            // Local state is cleared before the network call. Signing out therefore succeeds
            // offline, and the logout result is ignored.
            SetSignedOut();

            if (session != null)
            {
                using (AObveTixClient client = new AObveTixClient())
                {
                    await client.LogoutAsync(session.RefreshToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Access token hiện có; nếu chưa có thì làm mới phiên rồi trả về.</summary>
        public static async Task<string> GetAccessTokenAsync()
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_accessToken))
                {
                    return _accessToken;
                }
            }

            // Returns null if the refresh produced no token, for example offline or after the
            // server rejects the session.
            await RefreshInBackgroundAsync(force: true).ConfigureAwait(false);
            lock (_lock) { return _accessToken; }
        }

        // ------------------------------------------------------------ quyền

        /// <summary>True nếu tool có trong manifest hợp lệ. Lệnh không gắn gate (tên trống) luôn cho qua.</summary>
        public static bool IsAllowed(string toolId)
        {
            // An empty ID means the command is not gated.
            if (string.IsNullOrEmpty(toolId))
            {
                return true;
            }

            lock (_lock)
            {
                ExpireInMemoryNoLock();
                if (_state != AObveTixState.Active || _payload?.Tools == null)
                {
                    return false;
                }

                // A tool listed with false is denied. A tool missing from the manifest is logged
                // below and also denied.
                if (_payload.Tools.TryGetValue(toolId, out bool allowed))
                {
                    return allowed;
                }
            }

            AQLogger.Warn($"AObveTix: manifest không có tool '{toolId}' — máy chủ có thể chưa seed tool mới.");
            return false;
        }

        /// <summary>
        /// Cửa chính: đăng nhập (nếu cần) → làm mới khi hết grace → kiểm quyền.
        /// Trả về true nếu được phép chạy. KHÔNG revoke phiên khi bị chặn — chỉ đóng lệnh đó.
        ///
        /// Chạy đồng bộ: khi hết grace sẽ chờ <see cref="RefreshInBackgroundAsync"/> xong mới kiểm quyền.
        /// </summary>
        public static bool Require(string toolId)
        {
            if (string.IsNullOrEmpty(toolId))
            {
                return true;
            }

            // State is read more than once below, and each read may expire the session afresh.
            AObveTixState state = State;
            if (state == AObveTixState.SignedOut || state == AObveTixState.Unknown)
            {
                if (!PromptSignIn())
                {
                    return false;
                }

                state = State;
            }

            if (state == AObveTixState.GraceExpired)
            {
                // Blocks the calling thread, which may be the Revit UI thread, for up to the HTTP
                // timeout of each request.
                RefreshInBackgroundAsync(force: true).GetAwaiter().GetResult();
                if (State != AObveTixState.Active)
                {
                    if (State == AObveTixState.SignedOut)
                    {
                        // Recursion happens only after a sign-in succeeds. A failed or cancelled
                        // prompt ends it.
                        return PromptSignIn() && Require(toolId);
                    }

                    Notify(AObveTixManifest.DescribeStatus(AQManifestStatus.Expired));
                    return false;
                }
            }

            if (IsAllowed(toolId))
            {
                // Làm mới lazy ở nền, không chờ.
                RefreshInBackgroundAsync(force: false);
                return true;
            }

            string toolName = AQToolCatalog.ById(toolId)?.DisplayName ?? toolId;
            AObveTixPayload payload = Current;
            Notify($"Tài khoản không có quyền sử dụng công cụ \"{toolName}\".\n\n" +
                   $"Tài khoản: {payload?.Email ?? "(không rõ)"}\n" +
                   $"Gói hiện tại: {payload?.PlanName ?? "Free"}\n\n" +
                   "Mở Tài khoản để làm mới quyền hoặc liên hệ Nguyễn Văn An — 0900000000.");
            return false;
        }

        /// <summary>Tiện ích cho lệnh IExternalCommand — tra tool qua <see cref="AQToolCatalog"/>.</summary>
        public static bool RequireForCommand(System.Type commandType)
        {
            // An unknown command type maps to a null ID, which Require lets through.
            return Require(AQToolCatalog.ByCommandClass(commandType?.FullName)?.Id);
        }

        private static bool PromptSignIn()
        {
            // The delegates are copied to locals so a concurrent reassignment cannot null them
            // between the check and the call.
            Func<bool> prompt = SignInPrompt;
            if (prompt == null)
            {
                AQLogger.Error("AObveTix: chưa gán SignInPrompt — không mở được cửa sổ đăng nhập.");
                Notify("Không mở được cửa sổ đăng nhập. Vui lòng khởi động lại Revit.");
                return false;
            }

            try
            {
                return prompt();
            }
            catch (Exception ex)
            {
                AQLogger.Error("AObveTix: lỗi khi mở cửa sổ đăng nhập.", ex);
                return false;
            }
        }

        private static void Notify(string message)
        {
            Action<string> show = ShowMessage;
            if (show != null)
            {
                show(message);
            }
            else
            {
                AQLogger.Warn("AObveTix: " + message);
            }
        }

        private static void RaiseChanged()
        {
            // A throwing subscriber is logged and does not break the caller. Later handlers in the
            // chain are skipped.
            Action handlers = Changed;
            if (handlers == null)
            {
                return;
            }

            try
            {
                handlers();
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AObveTix: lỗi ở handler Changed.", ex);
            }
        }
    }
}
