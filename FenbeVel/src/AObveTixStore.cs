using System;
using System.IO;
using System.Text.Json;

namespace FenbeVel
{
    /// <summary>
    /// Cache license theo người dùng (%AppData%\FenbeVel\License): manifest đã ký, phiên
    /// (email + refresh token) và mốc đồng hồ cao nhất đã thấy.
    /// </summary>
    public static class AObveTixStore
    {
        public sealed class AQSession
        {
            public string Email { get; set; }
            public string RefreshToken { get; set; }
        }

        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenbeVel", "License");
        private static string ManifestPath => Path.Combine(Folder, "manifest.json");
        private static string SessionPath => Path.Combine(Folder, "session.json");
        private static string ClockPath => Path.Combine(Folder, "clock.json");

        public static AQSignedManifest LoadManifest() => Read<AQSignedManifest>(ManifestPath);

        public static void SaveManifest(AQSignedManifest manifest) => Write(ManifestPath, manifest);

        /// <summary>null nếu chưa có phiên hoặc phiên không có refresh token.</summary>
        public static AQSession LoadSession()
        {
            AQSession session = Read<AQSession>(SessionPath);
            return string.IsNullOrEmpty(session?.RefreshToken) ? null : session;
        }

        public static void SaveSession(string email, string refreshToken) =>
            Write(SessionPath, new AQSession { Email = email, RefreshToken = refreshToken });

        public static DateTimeOffset? LoadClockHighWater() => Read<DateTimeOffset?>(ClockPath);

        /// <summary>Mốc chỉ tiến, không lùi.</summary>
        public static void BumpClockHighWater(DateTimeOffset now)
        {
            DateTimeOffset? current = LoadClockHighWater();
            if (!current.HasValue || now > current.Value)
            {
                Write(ClockPath, (DateTimeOffset?)now);
            }
        }

        /// <summary>
        /// Xoá manifest và phiên. Mốc đồng hồ giữ lại, để đăng nhập lại không xoá được dấu vết
        /// lùi đồng hồ.
        /// </summary>
        public static void ClearAll()
        {
            if (!Directory.Exists(Folder)) return;
            foreach (string path in new[] { ManifestPath, SessionPath })
            {
                try { File.Delete(path); }
                catch (Exception ex) { AQLogger.ErrorSilent("AObveTixStore: không xoá được " + path, ex); }
            }
        }

        private static T Read<T>(string path)
        {
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
            }
            catch (Exception ex)
            {
                // A damaged file reads as missing; the next save replaces it.
                AQLogger.ErrorSilent("AObveTixStore: không đọc được " + path, ex);
                return default;
            }
        }

        private static void Write<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(path, JsonSerializer.Serialize(value));
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AObveTixStore: không ghi được " + path, ex);
            }
        }
    }
}
