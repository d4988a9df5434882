/*
 * Orders install stages from Preparing through Replacing, numbered zero to four.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalraDex.Services.Api;

public enum EdgeInstallStage { Preparing, Downloading, Verifying, Verified, Replacing }
