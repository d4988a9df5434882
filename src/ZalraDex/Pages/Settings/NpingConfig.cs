/*
 * Mutable nping settings record; a new instance starts at count 65535, interval 0 and view type
 * "graph".
 */
using System.Text.Json;
using ZalraDex.Services;

namespace ZalraDex.Pages.Settings;

/// <summary>nping 配置模型。</summary>
internal sealed record NpingConfig
{
    public int Count { get; set; } = 65535;
    public int Interval { get; set; }
    public string ViewType { get; set; } = "graph";
}
