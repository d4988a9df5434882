/*
 * Exception for the edge management channel whose Kind tells timeouts from protocol failures;
 * JsonUdp.Call retries only the Timeout kind.
 */
namespace ZalraDex.Services.Edge;

/// <summary>edge 管理通道错误：超时或协议错误。</summary>
public sealed class ValueError : Exception
{
    public ValueErrorKind Kind { get; }

    public ValueError(ValueErrorKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    public static ValueError Timeout(string message) => new ValueError(ValueErrorKind.Timeout, message);
    public static ValueError Proto(string message) => new ValueError(ValueErrorKind.Proto, message);
}
