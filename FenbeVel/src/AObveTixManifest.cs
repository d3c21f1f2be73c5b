using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenbeVel
{
    /// <summary>Trạng thái license trong phiên Revit.</summary>
    public enum AObveTixState
    {
        /// <summary>Chưa Initialize.</summary>
        Unknown,
        SignedOut,
        /// <summary>Manifest hợp lệ, trong cửa sổ offline.</summary>
        Active,
        /// <summary>Có phiên nhưng manifest hết hạn / quá cửa sổ offline — phải làm mới.</summary>
        GraceExpired
    }

    /// <summary>Kết quả kiểm một manifest. Mọi giá trị khác Valid / Expired làm xoá cache.</summary>
    public enum AQManifestStatus
    {
        Valid,
        Expired,
        Missing,
        Malformed,
        BadSignature,
        WrongMachine
    }

    /// <summary>
    /// Manifest máy chủ ký: Payload là JSON (UTF-8, Base64) của <see cref="AObveTixPayload"/>,
    /// Signature là chữ ký ECDSA P-256 / SHA-256 (r||s, Base64) trên đúng các byte đó.
    /// </summary>
    public sealed class AQSignedManifest
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>Nội dung manifest: tài khoản, gói, quyền từng tool, máy và thời điểm cấp.</summary>
    public sealed class AObveTixPayload
    {
        public string Email { get; set; }
        public string Plan { get; set; }
        public string PlanName { get; set; }
        public string Notice { get; set; }
        public DateTimeOffset? LicenseExpiresAt { get; set; }
        /// <summary>Tool id (tên nút ribbon) → được dùng hay không.</summary>
        public Dictionary<string, bool> Tools { get; set; }
        /// <summary>Vân tay máy được cấp (<see cref="AQMachineId.Fingerprint"/>).</summary>
        public string MachineFingerprint { get; set; }
        /// <summary>Lúc máy chủ cấp manifest; cửa sổ offline và chu kỳ làm mới tính từ đây.</summary>
        public DateTimeOffset IssuedAt { get; set; }
    }

    /// <summary>Kiểm chữ ký, máy và thời hạn của manifest.</summary>
    public static class AObveTixManifest
    {
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static AQManifestStatus Verify(AQSignedManifest signed, string fingerprint, DateTimeOffset now, out AObveTixPayload payload)
        {
            payload = null;
            if (signed == null || string.IsNullOrEmpty(signed.Payload) || string.IsNullOrEmpty(signed.Signature))
            {
                return AQManifestStatus.Missing;
            }

            byte[] data;
            byte[] signature;
            try
            {
                data = Convert.FromBase64String(signed.Payload);
                signature = Convert.FromBase64String(signed.Signature);
            }
            catch (FormatException)
            {
                return AQManifestStatus.Malformed;
            }

            // Chỉ khoá công khai của máy chủ FenbeVel được tin.
            using (ECDsa key = ECDsa.Create())
            {
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AObveTixConfig.SigningPublicKeyBase64), out _);
                if (!key.VerifyData(data, signature, HashAlgorithmName.SHA256))
                {
                    return AQManifestStatus.BadSignature;
                }
            }

            AObveTixPayload parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<AObveTixPayload>(data, _json);
            }
            catch (JsonException)
            {
                return AQManifestStatus.Malformed;
            }

            if (parsed == null)
            {
                return AQManifestStatus.Malformed;
            }

            if (!string.Equals(parsed.MachineFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return AQManifestStatus.WrongMachine;
            }

            if (!IsWithinOfflineWindow(parsed, now))
            {
                return AQManifestStatus.Expired;
            }

            payload = parsed;
            return AQManifestStatus.Valid;
        }

        /// <summary>Manifest còn dùng được: chưa quá <see cref="AObveTixConfig.OfflineGrace"/> kể từ lúc cấp và gói chưa hết hạn.</summary>
        public static bool IsWithinOfflineWindow(AObveTixPayload payload, DateTimeOffset now)
        {
            return payload != null &&
                   now - payload.IssuedAt <= AObveTixConfig.OfflineGrace &&
                   (!payload.LicenseExpiresAt.HasValue || now < payload.LicenseExpiresAt.Value);
        }

        /// <summary>Đến hạn làm mới sau mỗi <see cref="AObveTixConfig.RefreshInterval"/>.</summary>
        public static bool ShouldRefresh(AObveTixPayload payload, DateTimeOffset now)
        {
            return payload == null || now - payload.IssuedAt >= AObveTixConfig.RefreshInterval;
        }

        public static string DescribeStatus(AQManifestStatus status)
        {
            switch (status)
            {
                case AQManifestStatus.Valid:
                    return "Bản quyền hợp lệ.";
                case AQManifestStatus.Expired:
                    return "Bản quyền đã hết hạn hoặc đã quá thời gian dùng offline. Kết nối mạng rồi mở Tài khoản để làm mới.";
                case AQManifestStatus.Missing:
                    return "Chưa có thông tin bản quyền. Vui lòng đăng nhập.";
                case AQManifestStatus.WrongMachine:
                    return "Bản quyền được cấp cho máy khác. Vui lòng đăng nhập lại trên máy này.";
                default:
                    return "Dữ liệu bản quyền không hợp lệ. Vui lòng đăng nhập lại.";
            }
        }
    }
}
