/*
 * Enumerates seven link states; an unset value reads as Direct.
 */
using System.Text.Json.Serialization;
using ZalraDex.Models;

namespace ZalraDex.Pages.DnetList;

internal enum DnetLinkStatus { Direct, Relay, Timeout, Offline, Local, Service, Unavailable }
