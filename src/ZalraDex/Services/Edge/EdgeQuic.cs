using System.Text.RegularExpressions;

namespace ZalraDex.Services.Edge;

/// <summary>QUIC transport mode of the engine: the saved choice (AppSettings.EdgeQuicMode) and its edge.conf lines.</summary>
public static class EdgeQuic
{
    /// <summary>First engine version that takes the QUIC options.</summary>
    private static readonly Version MinVersion = new(3, 4);

    public static EdgeQuicMode Saved =>
        Enum.TryParse<EdgeQuicMode>(App.Services.Settings.Current.EdgeQuicMode, true, out var mode) ? mode : EdgeQuicMode.Off;

    public static bool Supported(string? localVersion) =>
        Regex.Match(localVersion ?? "", @"\d+(\.\d+)+") is { Success: true } m
        && Version.TryParse(m.Value, out var v) && v >= MinVersion;

    public static string[] ConfLines(EdgeQuicMode mode) => mode switch
    {
        EdgeQuicMode.Quic => ["--quic"],
        EdgeQuicMode.H3 => ["--quic", "--quic-h3"],
        EdgeQuicMode.P2p => ["--quic", "--quic-p2p"],
        EdgeQuicMode.Forced => ["--quic", "--quic-h3", "--quic-forced"],
        _ => [],
    };

    public static void Save(EdgeQuicMode mode) =>
        App.Services.Settings.Update(s => s.EdgeQuicMode = mode.ToString().ToLowerInvariant());
}
