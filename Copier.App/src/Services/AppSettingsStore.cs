using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Copier.App.Services;

/// <summary>Reads and writes settings.json, which always stays in the default data folder.</summary>
public sealed class AppSettingsStore
{
    public const string FileName = "settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public AppSettingsStore(string directory)
    {
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>%LOCALAPPDATA%\Copier.</summary>
    public static string DefaultDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copier");

    /// <summary>
    /// The custom data folder when it can be created and written, otherwise the default one; the
    /// status tells the user when a custom folder was not usable.
    /// </summary>
    public static string ResolveDataDirectory(AppSettings settings, string defaultDirectory, out string status)
    {
        status = string.Empty;
        if (string.IsNullOrWhiteSpace(settings.DataDirectory))
            return defaultDirectory;

        try
        {
            var custom = Path.GetFullPath(settings.DataDirectory.Trim());
            Directory.CreateDirectory(custom);
            var probe = Path.Combine(custom, ".copier-write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return custom;
        }
        catch (Exception ex)
        {
            AppDiag.Log("data directory unusable: " + settings.DataDirectory + " " + ex.Message);
            status = $"自定义数据目录不可用，已使用默认目录：{defaultDirectory}";
            return defaultDirectory;
        }
    }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppDiag.Log("settings load: " + ex.Message);
        }

        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppDiag.Log("settings save: " + ex.Message);
        }
    }
}
