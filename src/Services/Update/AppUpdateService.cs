using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ZalraDex.Services.Edge;

namespace ZalraDex.Services.Update;
