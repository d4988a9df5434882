using System.Text.Json;

namespace ZalraDex.Services.Edge;
