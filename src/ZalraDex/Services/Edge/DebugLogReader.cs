namespace ZalraDex.Services.Edge;

/// <summary>
/// 读取 <see cref="N2nConfig.DebugLogPath"/>（debug.log）的末尾内容。
/// 供日志查看器区域读取并让用户手动复制后发给技术人员。
///
/// debug.log 为空文件时统一判定为「未找到任何日志内容」异常。
/// </summary>
public static class DebugLogReader
{
    private const string TimestampFormat = "dd/MMM/yyyy HH:mm:ss";

    /// <summary>
    /// 读取 debug.log 并按「最后一个带时间戳行的时间往前 5 分钟 → 该时间」窗口过滤，
    /// 仅保留该区间内的日志行（首尾均含）。
    ///
    /// n2n 详细日志每行首字段为时间戳，形如 <c>05/Aug/2026 14:33:08</c>（两位数日 + 三字母英文月份缩写 + 年
    /// + 半角空格 + 时:分:秒）。解析用 <see cref="DateTimeOffset.TryParseExact(string, string, IFormatProvider, System.Globalization.DateTimeStyles, out DateTimeOffset)"/> +
    /// <see cref="System.Globalization.CultureInfo.InvariantCulture"/>（格式 <c>dd/MMM/yyyy HH:mm:ss</c> + <c>AssumeUniversal</c>）：
    /// 与机器当前区域文化无关，确保任何机器都能解析。
    /// 行内容原样保留，不做脱敏等改写。
    ///
    /// 窗口内无行时按最后时间的「日/月/年 时:分」前缀近似一次；仍无匹配则抛异常。
    /// 所有行都解析不出时间时返回全量内容。
    /// </summary>
    /// <exception cref="FileNotFoundException">日志文件不存在。</exception>
    /// <exception cref="InvalidOperationException">日志文件为空或没有符合条件的内容。</exception>
    public static string ReadRecent()
    {
        // Reads the whole file into memory. An empty file or one that is only a newline gives zero
        // lines.
        if (!File.Exists(N2nConfig.DebugLogPath))
            throw new FileNotFoundException(
                "debug.log 不存在",
                N2nConfig.DebugLogPath);

        var allLines = File.ReadAllLines(N2nConfig.DebugLogPath);
        if (allLines.Length == 0)
            throw new InvalidOperationException("未找到任何日志内容");

        // 遍历所有行，取最后一个能解析出时间的行作为「区间右端」。
        DateTimeOffset? endAt = null;
        // The right end of the window is the last line in the file that can be parsed, not the
        // latest time found, so out-of-order timestamps still give the final one.
        foreach (var l in allLines)
        {
            if (TryParseLineTime(l, out var t))
            {
                endAt = t;
            }
        }

        if (endAt is not null)
        {
            // 区间左端 = 右端时间 − 5 分钟；保留 [左端, 右端] 且能解析时间的行。
            var windowStart = endAt.Value.AddMinutes(-5);
            var filtered = new List<string>();
            foreach (var l in allLines)
            {
                // Lines without their own timestamp, such as stack traces or wrapped text, are
                // dropped inside the window.
                if (TryParseLineTime(l, out var t)
                    && t >= windowStart && t <= endAt.Value)
                    filtered.Add(l);
            }
            if (filtered.Count == 0)
            {
                // 窗口内没有带完整时间戳的行（极端兜底）：按右端时间的年月日分钟前缀近似一次。
                var anchor = endAt.Value.ToString(
                    "dd/MMM/yyyy HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture);
                foreach (var l in allLines)
                    if (l.Length >= anchor.Length && l.StartsWith(anchor, StringComparison.Ordinal))
                        filtered.Add(l);
            }
            if (filtered.Count == 0)
                throw new InvalidOperationException("未找到符合条件的日志内容");
            return string.Join("\n", filtered);
        }

        // 没有任何行带时间戳：返回全量内容。
        return string.Join("\n", allLines);
    }

    /// <summary>
    /// 从一行 n2n 日志解析行首时间戳（格式 <c>dd/MMM/yyyy HH:mm:ss</c>，三字母英文月份缩写，
    /// 如 <c>18/Aug/2026 10:36:49</c>）。解析用固定 <see cref="System.Globalization.CultureInfo.InvariantCulture"/>：
    /// 与机器当前区域文化无关。取空格分隔的前两个字段（日期=首、时间=次）。
    /// </summary>
    private static bool TryParseLineTime(string line, out DateTimeOffset time)
    {
        time = default;
        // Runs of spaces are merged, so a leading space or a double space still gives the date and
        // the time as the first two tokens.
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return false;
        // AssumeUniversal with AdjustToUniversal gives every time an offset of zero, so the window
        // comparisons never mix offsets.
        return DateTimeOffset.TryParseExact(
            tokens[0] + " " + tokens[1],
            TimestampFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal,
            out time);
    }
}
