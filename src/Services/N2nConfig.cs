/*
 * Supplies fixed n2n edge settings and turns a node identity into edge.conf text, one command-line
 * option per line. BuildConfigContent lays out the options in a set order, then adds the log-level
 * lines from EdgeLog and any extra lines. WriteConfigAtomic puts the result on disk through a
 * temporary file and a rename.
 */
using System.IO;
using System.Text;

namespace ZalraDex.Services.Edge;

/// <summary>
/// n2n edge 协议常量与 edge.conf 文本构造。
/// </summary>
public static class N2nConfig
{
    public const string MgmKey = "MGMT_PASSWORD_PLACEHOLDER";
    public const string BootstrapCommunity = "__brivivio.cn__";
    public const string SupernodeAddr = "203.0.113.10:1234";
    private const string PrivKeyOption = "-P=LPRIVATE_KEY_PLACEHOLDER";
    public const string InterfaceName = "n2n";
    /// <summary>edge 实例 conf 文件绝对路径，固定位置（入网身份物化产物）。</summary>
    public static string ConfigPath { get; } = Path.Combine(AppPaths.Root, "edge.conf");
    /// <summary>edge -o 调试日志路径，位于程序目录。</summary>
    public static string DebugLogPath { get; } = Path.Combine(AppContext.BaseDirectory, "debug.log");

    /// <summary>
    /// Name, ip and seed go to -I, -a and -J, the same keys TryImportLegacyIdentity reads from a
    /// legacy file.
    /// </summary>
    public static string BuildConfigContent(string name, string ip, string seed, IReadOnlyList<string>? extraLines = null, EdgeLogLevel logLevel = EdgeLogLevel.Normal)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"-I={name}");
        sb.AppendLine($"-l={SupernodeAddr}");
        sb.AppendLine("-d=n2n");
        sb.AppendLine($"-a={ip}");
        sb.AppendLine($"-J={seed}");
        sb.AppendLine($"-c={BootstrapCommunity}");
        sb.AppendLine("-k=test");
        sb.AppendLine("-A5");
        foreach (var line in EdgeLog.ConfLines(logLevel)) sb.AppendLine(line);
        sb.AppendLine(PrivKeyOption);
        sb.AppendLine("--management-password=" + MgmKey);
        if (extraLines != null)
            foreach (var line in extraLines)
                sb.AppendLine(line);
        // The output never ends with a newline: either the -o line is appended without one, or
        // shortening the builder cuts the newline left by the last AppendLine.
        if (EdgeLog.EnableFileLog(logLevel)) sb.Append($"-o={DebugLogPath}");
        else sb.Length -= Environment.NewLine.Length;
        return sb.ToString();
    }

    /// <summary>
    /// 原子写编辑后 conf：先写临时文件（UTF-8 无 BOM）并刷盘，再以 File.Move 覆盖目标文件。
    /// 任一步失败抛异常、运行文件保持不变。
    /// </summary>
    public static void WriteConfigAtomic(string targetPath, string content)
    {
        var dir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // For edge.conf this yields edge.conf.tmp in the same folder, so the final move stays on
        // one volume.
        var tmp = Path.ChangeExtension(targetPath, ".conf.tmp");
        // FileMode.Create truncates any temp file left behind by an earlier failed write.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
        {
            sw.Write(content);
            sw.Flush();
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, targetPath, overwrite: true);
    }
}
