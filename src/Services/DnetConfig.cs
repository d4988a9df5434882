/*
 * Holds the node identity stored as JSON in dnetapp.conf under the user's profile, and moves an
 * identity out of a legacy edge.conf once. DnetConfigStore.Load reads the JSON through
 * JsonFileStore and falls back to a blank config on any failure. Save creates the folder first.
 * TryImportLegacyIdentity parses the -I, -J and -a lines of the legacy file and compares them with
 * the loaded config. It saves a merged config when they differ, and only then writes the marker
 * file whose existence LegacyImported reports.
 */
using System.IO;
using System.Text.Json.Serialization;
using ZalraDex.Services.Storage;

namespace ZalraDex.Services.Edge;

/// <summary>~/.dnet/dnetapp.conf 节点身份配置。</summary>
public sealed class DnetConfig
{
    [JsonPropertyName("nodeid")] public string NodeId { get; set; } = "";
    [JsonPropertyName("nodename")] public string NodeName { get; set; } = "";
    [JsonPropertyName("ip")] public string Ip { get; set; } = "";
    [JsonPropertyName("port")] public string Port { get; set; } = "";
    [JsonPropertyName("privkey")] public string PrivKey { get; set; } = "";
    [JsonPropertyName("pubkey")] public string PubKey { get; set; } = "";
    [JsonPropertyName("rpc_url")] public string RpcUrl { get; set; } = "";
    [JsonPropertyName("rpc_user")] public string RpcUser { get; set; } = "";
    [JsonPropertyName("rpc_passwd")] public string RpcPasswd { get; set; } = "";
    /// <summary>
    /// Defaults to n2n when the key is absent from the JSON; a migrated config keeps whatever value
    /// was loaded.
    /// </summary>
    [JsonPropertyName("net_engine")] public string NetEngine { get; set; } = "n2n";

    /// <summary>
    /// Only NodeId is checked, so a config with a name and key but no id still counts as empty, and
    /// Load's fallback always yields an empty one.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => string.IsNullOrEmpty(NodeId);
}

public static class DnetConfigStore
{
    // 旧版客户端生成的 edge.conf，仅作一次性迁移源。
    public const string LegacyEdgeConfPath = "D:/BRIVIVIO.CN/edge.conf";

    public static string LegacyImportMarker => Path.Combine(AppPaths.Root, "legacy_node_imported.flag");

    /// <summary>
    /// Only the file's existence is checked; its content is never read. TryImportLegacyIdentity
    /// does not test it, and a repeat run instead stops at the identity comparison.
    /// </summary>
    public static bool LegacyImported => File.Exists(LegacyImportMarker);

    /// <summary>
    /// 一次性迁移：收编旧版客户端 edge.conf 中的节点身份（-I/-J/-a）。
    /// 读源宽松，读取失败/缺字段跳过保持原样；身份已一致时不导入；
    /// 导入成功后落标记文件。
    /// </summary>
    public static bool TryImportLegacyIdentity()
    {
        try
        {
            if (!File.Exists(LegacyEdgeConfPath)) return false;

            // 宽松读取旧文件的 -I/-J/-a
            string? name = null, privKey = null, ip = null;
            foreach (var raw in File.ReadAllLines(LegacyEdgeConfPath))
            {
                // Lines are trimmed before the prefix test, and later matching lines overwrite
                // earlier ones. For example, "  -I= node1 " gives the name node1, while a flag
                // with no '=' right after it is ignored.
                var l = raw.Trim();
                if (l.StartsWith("-I=", StringComparison.Ordinal)) name = l[3..].Trim();
                else if (l.StartsWith("-J=", StringComparison.Ordinal)) privKey = l[3..].Trim();
                else if (l.StartsWith("-a=", StringComparison.Ordinal)) ip = l[3..].Trim();
            }
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(privKey) || string.IsNullOrEmpty(ip))
            {
                Log.Warn("[迁移] 旧版 edge.conf 缺少 -I/-J/-a，跳过导入");
                return false;
            }

            // 身份一致则跳过；不一致则以旧版身份为准覆盖。
            var cur = Load();
            // Returning here writes no marker, so an identity that already matches leaves
            // LegacyImported false.
            if (cur.NodeName == name && cur.PrivKey == privKey && cur.Ip == ip) return false;

            Log.Warn($"[迁移] 采用旧版已授权节点身份: -I={name} -a={ip}（原 {cur.NodeName} / {cur.Ip}）");

            // 保留本域 NodeId/Port/PubKey/NetEngine，其余换旧版身份；本域无 NodeId 时以节点名代替
            Save(new DnetConfig
            {
                NodeId = string.IsNullOrEmpty(cur.NodeId) ? name : cur.NodeId,
                NodeName = name, Ip = ip, Port = cur.Port,
                PrivKey = privKey, PubKey = cur.PubKey, NetEngine = cur.NetEngine
            });

            // The marker is written only after Save succeeds; if Save throws, the catch returns
            // false and no marker exists.
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(LegacyImportMarker, DateTime.Now.ToString("s"));
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("[迁移] 旧版身份导入失败: " + ex.Message);
            return false;
        }
    }

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dnet");
    /// <summary>
    /// Declared after Dir because static initializers run in text order, and Path.Combine needs Dir
    /// already set.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Dir, "dnetapp.conf");

    public static DnetConfig Load()
    {
        try
        {
            return JsonFileStore.Load<DnetConfig>(FilePath);
        }
        catch
        {
            // Any exception from reading or parsing is swallowed, so callers cannot tell a missing
            // file from a corrupt one.
            return new DnetConfig();
        }
    }

    public static void Save(DnetConfig config)
    {
        Directory.CreateDirectory(Dir);
        JsonFileStore.Save(FilePath, config);
    }
}
