/*
 * Classifies value errors into two kinds: Timeout, which is zero and the default, and Proto.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraDex.Services.Edge;

public enum ValueErrorKind
{
    Timeout,
    Proto
}
