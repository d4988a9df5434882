/*
 * Reads and writes JSON settings files with shared serializer options. Load falls back to a fresh
 * T when the file is missing, deserialises to null or cannot be read. Save writes a sibling .tmp
 * file and moves it over the target.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraDex.Services.Storage;

/// <summary>
/// json 配置文件读写公用子集：损坏备份 + 原子写。
/// </summary>
public static class JsonFileStore
{
    private static readonly object WriteLock = new();

    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>读取；不存在/损坏返回 new T()，损坏时备份为 .corrupt。</summary>
    public static T Load<T>(string path) where T : new()
    {
        try
        {
            if (!File.Exists(path)) return new T();
            var parsed = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            return parsed ?? new T();
        }
        catch (Exception ex)
        {
            // Overwrites any earlier .corrupt copy; a failed copy is ignored, so the default is
            // still returned.
            try { File.Copy(path, path + ".corrupt", overwrite: true); } catch { }
            App.Services.Log.Error(ex, $"JSON 文件损坏，已备份并返回默认值：{path}");
            return new T();
        }
    }

    /// <summary>先写临时文件再原子替换。</summary>
    public static void Save<T>(string path, T value)
    {
        lock (WriteLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            // Save catches nothing, so write or move errors reach the caller.
            File.Move(tmp, path, overwrite: true);
        }
    }
}
