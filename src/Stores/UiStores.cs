/*
 * Declares UI store choices: confirm tones, edge run states, group view modes and network-quality
 * phases, each defaulting to its first member.
 */
using System.Text.Json;
using Microsoft.UI.Dispatching;
using ZalraDex.Models;
using ZalraDex.Router;
using ZalraDex.Services.Api;
using ZalraDex.Services.Auth;
using ZalraDex.Services.Edge;
using ZalraDex.Services.Platform;

namespace ZalraDex.Stores;

public enum ConfirmTone { Danger, Warn }
public enum EdgeStatus { Idle, Starting, Running, Reconnecting, Error }
public enum GroupViewMode { Cards, Folder }
public enum NetworkQualityPhase { Hidden, Weak, Online }
