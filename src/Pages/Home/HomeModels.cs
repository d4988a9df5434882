/*
 * Distinguishes the two group confirmations; an unset value means Delete.
 */
using System.Text.Json.Serialization;
using ZalraDex.Models;

namespace ZalraDex.Pages.Home;

internal enum GroupConfirmKind { Delete, Quit }
