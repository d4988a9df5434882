using System.Net.Sockets;

namespace ZalraDex.Services.Stun;
