/*
 * HTTP client for the license server, together with the reply types and the settings it uses. Each
 * public call builds an anonymous request body or a bearer header and hands it to PostAsync or
 * GetAsync. Those methods send the request to an address built by AObveTixConfig.Endpoint and turn
 * every outcome into an AQApiResult: a success, an HTTP error with its status code, or a network
 * failure with no status code. AObveTix tells these cases apart to decide whether to keep the
 * cached license or sign the user out. Each AObveTixClient owns one HttpClient that lives until
 * Dispose, so callers wrap it in a using block.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeVel
{
    /// <summary>Cặp token trả về khi login / refresh.</summary>
    public sealed class AQTokenPair
    {
        /// <summary>
        /// The JSON names use underscores, which case-insensitive matching alone would not match to
        /// these properties, so the attributes give the exact names.
        /// </summary>
        [JsonPropertyName("access_token")] public string AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; }
        [JsonPropertyName("email")] public string Email { get; set; }
    }

    /// <summary>Lần đăng nhập còn hoạt động — hiện kèm lỗi 409 để thu hồi.</summary>
    public sealed class AQDeviceDto
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("machineName")] public string MachineName { get; set; }
        [JsonPropertyName("osVersion")] public string OsVersion { get; set; }
        [JsonPropertyName("lastSeenAt")] public string LastSeenAt { get; set; }
    }

    /// <summary>Kết quả gọi máy chủ — phân biệt lỗi mạng với lỗi nghiệp vụ.</summary>
    public sealed class AQApiResult<T>
    {
        /// <summary>
        /// Success sets only Ok and Value, so a successful result also has no StatusCode and
        /// IsNetworkFailure reads true for it; callers therefore test Ok first.
        /// </summary>
        public bool Ok { get; private set; }
        public T Value { get; private set; }
        public HttpStatusCode? StatusCode { get; private set; }
        public string ErrorMessage { get; private set; }
        /// <summary>Chỉ có ở lỗi 409 DEVICE_LIMIT_REACHED.</summary>
        public List<AQDeviceDto> Devices { get; private set; }

        /// <summary>True nếu không kết nối được máy chủ (không có mã trạng thái HTTP).</summary>
        public bool IsNetworkFailure { get { return !StatusCode.HasValue; } }
        /// <summary>
        /// This checks the status code only, so it is false for a network failure.
        /// </summary>
        public bool IsUnauthorized { get { return StatusCode == HttpStatusCode.Unauthorized; } }
        /// <summary>
        /// Every 409 counts as the device limit, whatever the body says.
        /// </summary>
        public bool IsDeviceLimit { get { return StatusCode == HttpStatusCode.Conflict; } }

        public static AQApiResult<T> Success(T value)
        {
            return new AQApiResult<T> { Ok = true, Value = value };
        }

        /// <summary>
        /// Passing null for status is what marks a network failure; the other failures carry the
        /// HTTP code the server returned.
        /// </summary>
        public static AQApiResult<T> Failure(HttpStatusCode? status, string message, List<AQDeviceDto> devices = null)
        {
            return new AQApiResult<T> { Ok = false, StatusCode = status, ErrorMessage = message, Devices = devices };
        }
    }

    /// <summary>
    /// Client gọi máy chủ license FenbeVel. Mỗi lần gọi tạo & huỷ client riêng.
    /// </summary>
    public sealed class AObveTixClient : IDisposable
    {
        /// <summary>
        /// Case-insensitive matching lets camelCase keys such as "machineName" bind to MachineName.
        /// It is used only when reading responses; request bodies are written with the default
        /// options.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _http;

        public AObveTixClient()
        {
            // When a request runs past this timeout, HttpClient cancels it and throws, and the
            // catch blocks below report that as a network failure.
            _http = new HttpClient { Timeout = AObveTixConfig.HttpTimeout };
        }

        // ---------------------------------------------------------------- auth

        /// <summary>Đăng ký tài khoản.</summary>
        public Task<AQApiResult<string>> RegisterAsync(string email, string password, string fullName, string phone,
            CancellationToken ct = default(CancellationToken))
        {
            // With readMessage true, the server's "message" string becomes Value, or an empty
            // string if the body has none.
            return PostAsync<string>("auth/register", new
            {
                email,
                password,
                fullName,
                phone,
                machineFingerprint = AQMachineId.Fingerprint
            }, readMessage: true, ct: ct);
        }

        /// <summary>Yêu cầu gửi email đặt lại mật khẩu.</summary>
        public Task<AQApiResult<string>> ForgotPasswordAsync(string email,
            CancellationToken ct = default(CancellationToken))
        {
            return PostAsync<string>("auth/forgot", new { email }, readMessage: true, ct: ct);
        }

        /// <summary>Gửi lại email xác minh cho tài khoản chưa xác minh.</summary>
        public Task<AQApiResult<string>> ResendVerificationAsync(string email,
            CancellationToken ct = default(CancellationToken))
        {
            return PostAsync<string>("auth/resend-verification", new { email }, readMessage: true, ct: ct);
        }

        /// <param name="replaceDeviceId">
        /// null = đăng nhập thường → có thể trả 409 DEVICE_LIMIT_REACHED kèm <see cref="AQApiResult{T}.Devices"/>;
        /// khác null = thay máy → máy này quay vào slot của thiết bị đó.
        /// </param>
        public Task<AQApiResult<AQTokenPair>> LoginAsync(string email, string password, string revitVersion, string replaceDeviceId = null,
            CancellationToken ct = default(CancellationToken))
        {
            // With default serializer options, a null replaceDeviceId is still sent as a JSON
            // null, and the server reads that as an ordinary login.
            return PostAsync<AQTokenPair>("auth/login", new
            {
                email,
                password,
                machineFingerprint = AQMachineId.Fingerprint,
                machineName = AQMachineId.MachineName,
                osVersion = AQMachineId.OsDescription,
                revitVersion,
                replaceDeviceId
            }, readMessage: false, ct: ct);
        }

        public Task<AQApiResult<AQTokenPair>> RefreshAsync(string refreshToken,
            CancellationToken ct = default(CancellationToken))
        {
            // The reply is a fresh AQTokenPair; AObveTix saves its refresh token in place of the
            // one sent here.
            return PostAsync<AQTokenPair>("auth/refresh", new { refreshToken }, readMessage: false, ct: ct);
        }

        public Task<AQApiResult<string>> LogoutAsync(string refreshToken,
            CancellationToken ct = default(CancellationToken))
        {
            return PostAsync<string>("auth/logout", new { refreshToken }, readMessage: true, ct: ct);
        }

        // ------------------------------------------------------------ license

        public Task<AQApiResult<AQSignedManifest>> GetManifestAsync(string accessToken,
            CancellationToken ct = default(CancellationToken))
        {
            // AObveTix checks the signature and lifetime of the returned manifest itself; this
            // method only deserializes it.
            return GetAsync<AQSignedManifest>("license/manifest", accessToken, ct);
        }

        // ----------------------------------------------------------- devices

        public Task<AQApiResult<List<AQDeviceDto>>> ListDevicesAsync(string accessToken,
            CancellationToken ct = default(CancellationToken))
        {
            return GetAsync<List<AQDeviceDto>>("devices", accessToken, ct);
        }

        public async Task<AQApiResult<string>> RevokeDeviceAsync(string accessToken, string deviceId,
            CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // deviceId is appended as it is, as the last path segment after "devices/".
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, AObveTixConfig.Endpoint("devices/" + deviceId)))
                {
                    request.Headers.Add("Authorization", "Bearer " + accessToken);
                    using (HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Unlike PostAsync, a failed response here has no device list parsed from
                        // it.
                        return response.IsSuccessStatusCode
                            ? AQApiResult<string>.Success(ReadMessage(body))
                            : AQApiResult<string>.Failure(response.StatusCode, ReadError(body, response.StatusCode));
                    }
                }
            }
            catch (Exception ex)
            {
                return NetworkFailure<string>(ex);
            }
        }

        // --------------------------------------------------------- core request

        private async Task<AQApiResult<T>> PostAsync<T>(string path, object payload, bool readMessage, CancellationToken ct)
        {
            try
            {
                // Anonymous-type member names are written exactly as declared, e.g.
                // machineFingerprint, because no naming policy is set.
                string json = JsonSerializer.Serialize(payload);
                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await _http.PostAsync(AObveTixConfig.Endpoint(path), content, ct).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The device list is parsed on every failure, but it is non-null only when
                        // the body holds a "devices" array, as in a 409 device-limit reply to
                        // login.
                        return AQApiResult<T>.Failure(response.StatusCode, ReadError(body, response.StatusCode), ReadDevices(body));
                    }

                    if (readMessage)
                    {
                        // The cast through object only works when T is string, which holds for
                        // every caller that passes readMessage true.
                        return AQApiResult<T>.Success((T)(object)ReadMessage(body));
                    }

                    // If the body cannot be deserialized, the exception goes to the catch below,
                    // so it too appears as a network failure with no status code.
                    return AQApiResult<T>.Success(JsonSerializer.Deserialize<T>(body, _json));
                }
            }
            catch (Exception ex)
            {
                return NetworkFailure<T>(ex);
            }
        }

        private async Task<AQApiResult<T>> GetAsync<T>(string path, string accessToken, CancellationToken ct)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, AObveTixConfig.Endpoint(path)))
                {
                    request.Headers.Add("Authorization", "Bearer " + accessToken);
                    using (HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A 2xx response with a body that does not parse is treated the same way
                        // here: it ends up in the catch as a network failure.
                        return response.IsSuccessStatusCode
                            ? AQApiResult<T>.Success(JsonSerializer.Deserialize<T>(body, _json))
                            : AQApiResult<T>.Failure(response.StatusCode, ReadError(body, response.StatusCode));
                    }
                }
            }
            catch (Exception ex)
            {
                return NetworkFailure<T>(ex);
            }
        }

        private static AQApiResult<T> NetworkFailure<T>(Exception ex)
        {
            AQLogger.ErrorSilent("AObveTixClient: không gọi được máy chủ license.", ex);
            // The null status makes IsNetworkFailure true, and AObveTix then keeps its cached
            // manifest rather than clearing the session.
            return AQApiResult<T>.Failure(null, "Không kết nối được máy chủ FenbeVel. Vui lòng kiểm tra kết nối mạng.");
        }

        private static string ReadError(string body, HttpStatusCode status)
        {
            // A non-blank "error" string from the server wins. Otherwise the text depends on the
            // status; for example a 500 gives the default text with "(500)" in it.
            string message = ReadStringProperty(body, "error");
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            switch (status)
            {
                case HttpStatusCode.Unauthorized:
                    return "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.";
                case HttpStatusCode.TooManyRequests:
                    return "Bạn thao tác quá nhanh. Vui lòng thử lại sau ít phút.";
                default:
                    return "Máy chủ trả về lỗi (" + (int)status + "). Vui lòng thử lại sau.";
            }
        }

        private static string ReadMessage(string body)
        {
            return ReadStringProperty(body, "message") ?? string.Empty;
        }

        /// <summary>
        /// Returns null for a blank body, a non-object root, a missing key, a non-string value or
        /// text that is not JSON, so callers fall back to their own defaults.
        /// </summary>
        private static string ReadStringProperty(string body, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty(propertyName, out JsonElement value) &&
                        value.ValueKind == JsonValueKind.String)
                    {
                        return value.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                // body không phải JSON — bỏ qua
            }

            return null;
        }

        private static List<AQDeviceDto> ReadDevices(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("devices", out JsonElement devices) &&
                        devices.ValueKind == JsonValueKind.Array)
                    {
                        // The array is serialized back to raw text and deserialized again so that
                        // the case-insensitive options apply to each device.
                        return JsonSerializer.Deserialize<List<AQDeviceDto>>(devices.GetRawText(), _json);
                    }
                }
            }
            catch (JsonException)
            {
                // body không phải JSON — bỏ qua
            }

            return null;
        }

        /// <summary>
        /// Disposing releases the HttpClient, so an instance cannot be used again after this.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }

    /// <summary>Cấu hình license client — một chỗ duy nhất cho host.</summary>
    public static class AObveTixConfig
    {
        private const string DefaultBaseUrl = "https://license.service.example";

        /// <summary>Public key ECDSA P-256 (X.509 SubjectPublicKeyInfo, Base64).</summary>
        public const string SigningPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF0BDftd7QDABwvrJiHKXgBJXqj+6/NGFvIoE66hs7Vzb4545WuDnh9ZtKbc0E0UOlGJFpI+qgPpi5sI+f6ncnQ==";

        /// <summary>Cho phép trỏ bản dev: đặt biến môi trường FENBEVEL_LICENSE_URL (vd http://localhost:8787).</summary>
        public static string BaseUrl
        {
            get
            {
                // The variable is read on every call, so changing it takes effect on the next
                // request without rebuilding the client.
                string overridden = Environment.GetEnvironmentVariable("FENBEVEL_LICENSE_URL");
                if (string.IsNullOrWhiteSpace(overridden))
                {
                    overridden = DefaultBaseUrl;
                }

                // Trailing slashes are trimmed so that Endpoint never produces a double slash
                // before "/api/v1/".
                return overridden.TrimEnd('/');
            }
        }

        /// <summary>Nối đường dẫn tương đối sau /api/v1/.</summary>
        public static string Endpoint(string relativePath)
        {
            // Leading slashes are stripped, so "/devices" and "devices" both give BaseUrl +
            // "/api/v1/devices".
            return BaseUrl + "/api/v1/" + relativePath.TrimStart('/');
        }

        /// <summary>Chu kỳ làm mới manifest.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(4);

        /// <summary>Thời gian offline tối đa.</summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(24);

        /// <summary>
        /// This limit applies to each single request. A refresh makes at most three requests in a
        /// row, manifest, token refresh and manifest again, so a synchronous Require can block for
        /// about 30 seconds when the server does not answer.
        /// </summary>
        public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);
    }
}
