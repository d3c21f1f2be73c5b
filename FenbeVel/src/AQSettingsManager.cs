/*
 * Stores per-tool settings as indented JSON files named after the tool, kept in a primary folder
 * under the configured setting folder or, when that cannot be resolved or written, in a fallback
 * folder under the roaming application data directory. Load reads the primary file first and then
 * the fallback, returning a fresh default object when neither gives a result. Save serializes
 * once, then writes through a temp-file-and-move step to the primary path and, if that throws, to
 * the fallback path. Reset and Exists look at both locations. Every public entry point catches and
 * logs I/O and JSON errors instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenbeVel;

public static class AQSettingsManager
{
    /// <summary>
    /// Shared by all reads and writes: null properties are left out of written files, and reading
    /// accepts comments and trailing commas so hand-edited files still load.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // Settings may hold NaN (an unset number), which JSON has no literal for.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Used only as one segment of the fallback folder path, so changing it moves where fallback
    /// files are looked for and written.
    /// </summary>
    private const string RevitVersion = "2027";

    ///<summary>
    /// Lấy primary settings folder từ DCQConstraint.Instance.SettingFolder.
    ///</summary>
    private static string GetPrimarySettingsFolder()
    {
        // Any exception from reading the configured setting folder or building the path sends
        // callers to the fallback folder, in which case the primary and fallback paths become the
        // same file.
        try
        {
            var baseFolder = Path.Combine(
                DCQConstraint.Instance.SettingFolder,
                "ToolSettings"
            );

            EnsureDirectory(baseFolder);
            return baseFolder;
        }
        catch
        {
            // EnsureDirectory swallows its own errors, so an exception here comes from resolving
            // the setting folder rather than from creating it.
            return GetFallbackSettingsFolder();
        }
    }

    private static string GetFallbackSettingsFolder()
    {
        // Uses the array overload of Path.Combine so every segment becomes one nested folder.
        var folder = Path.Combine(
            [
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk",
                "Revit",
                "Addins",
                RevitVersion,
                "FenbeVel",
                "ToolSettings"
            ]
        );
        EnsureDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Each call re-resolves the folder and may create it on disk, so computing a path has a side
    /// effect.
    /// </summary>
    private static string GetPrimaryFilePath(string toolName) =>
        Path.Combine(GetPrimarySettingsFolder(), $"{toolName}.json");

    private static string GetFallbackFilePath(string toolName) =>
        Path.Combine(GetFallbackSettingsFolder(), $"{toolName}.json");

    /// <summary>
    /// Đọc settings của tool. Trả về T mặc định nếu file chưa tồn tại hoặc lỗi.
    /// Không bao giờ throw.
    /// </summary>
    public static T Load<T>(string toolName) where T : class, new()
    {
        // A blank name returns defaults without touching the disk.
        if (string.IsNullOrWhiteSpace(toolName)) return new T();

        // Primary read path first, then fallback.
        var candidates = new[]
        {
            GetPrimaryFilePath(toolName),
            GetFallbackFilePath(toolName)
        };

        // The first candidate that reads and parses wins, so the fallback file is only consulted
        // when the primary is missing or fails to read or parse.
        foreach (var path in candidates)
        {
            try
            {
                var json = File.ReadAllText(path);
                // A file holding just the JSON literal null deserializes to null, which is
                // replaced by a default instance.
                return JsonSerializer.Deserialize<T>(json, _options) ?? new T();
            }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            catch (Exception ex)
            {
                // Errors other than a missing file or folder, such as malformed JSON or denied
                // access, are logged before the next candidate is tried.
                AQLogger.ErrorSilent(
                    $"AQSettingsManager.Load: Không thể đọc settings '{toolName}' tại '{path}'. " +
                    $"Thử path dự phòng (nếu có).", ex);
                continue;
            }
        }

        // Reached when both files are absent or unreadable.
        return new T();
    }

    /// <summary>
    /// Lưu settings. Silent fail nếu lỗi I/O (không block UI).
    /// Không throw.
    /// </summary>
    public static void Save<T>(string toolName, T settings) where T : class
    {
        // A blank name or null settings object is ignored and nothing is written.
        if (string.IsNullOrWhiteSpace(toolName) || settings is null) return;

        string json;
        try
        {
            // Serializing with the runtime type writes the properties of a derived settings class
            // too, not only those declared on T.
            json = JsonSerializer.Serialize(settings, settings.GetType(), _options);
        }
        catch (Exception ex)
        {
            // Failing here returns before any file is touched, so an existing settings file stays
            // as it was.
            AQLogger.ErrorSilent($"AQSettingsManager.Save: Không thể ghi settings '{toolName}' ra JSON.", ex);
            return;
        }

        // Primary write path first.
        try
        {
            // On success the fallback file is left as it is.
            WriteAtomic(GetPrimaryFilePath(toolName), json);
            return;
        }
        catch
        {
            // best-effort: write to fallback appdata folder.
            try
            {
                // Any exception from the primary write, including the move step, leads here; only
                // a failure at the fallback too is logged.
                WriteAtomic(GetFallbackFilePath(toolName), json);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent($"AQSettingsManager.Save: Không thể lưu settings '{toolName}'.", ex);
            }
        }
    }

    private static void WriteAtomic(string path, string content)
    {
        // Writing to a sibling temp file and then moving it over the target means the target never
        // holds a partly written file; if the write fails, the old file is untouched.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Reset settings về trạng thái mặc định (xóa file JSON).
    /// Không throw.
    /// </summary>
    public static void Reset(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return;
        try
        {
            // A failure deleting the primary file jumps to the catch, so the fallback file is then
            // left in place.
            var primaryPath = GetPrimaryFilePath(toolName);
            if (File.Exists(primaryPath))
                File.Delete(primaryPath);

            var fallbackPath = GetFallbackFilePath(toolName);
            if (File.Exists(fallbackPath))
                File.Delete(fallbackPath);
        }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent($"AQSettingsManager.Reset: Không thể xóa settings '{toolName}'.", ex);
        }
    }

    public static bool Exists(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return false;
        // True when either location has a file, matching the two paths Load will try.
        return File.Exists(GetPrimaryFilePath(toolName))
            || File.Exists(GetFallbackFilePath(toolName));
    }

    public static string GetFilePath_Debug(string toolName)
    {
        var primary = GetPrimaryFilePath(toolName);
        // Returns the fallback path whenever the primary file is missing, even if the fallback
        // file does not exist either.
        return File.Exists(primary) ? primary : GetFallbackFilePath(toolName);
    }

    private static void EnsureDirectory(string path)
    {
        // Creation errors are swallowed; a missing folder then shows up later as a
        // DirectoryNotFoundException, which Load skips and Save answers by trying the fallback.
        if (!Directory.Exists(path))
        {
            try { Directory.CreateDirectory(path); }
            catch
            {
            }
        }
    }
}
