/*
 * Declares the edge log-level and QUIC-mode choices.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace ZalraDex.Services.Edge;

public enum EdgeLogLevel { Normal, Trace, Debug }

/// <summary>
/// Off is zero, so an unset mode means Off.
/// </summary>
public enum EdgeQuicMode { Off, Quic, H3, P2p, Forced }
