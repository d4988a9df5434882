using System;
using System.Threading.Tasks;

namespace ZalraDex.Stores;

// One confirmation at a time: a new request replaces the current one instead
// of stacking dialogs.
public sealed record ConfirmItem(
    long Id,
    string Title,
    string Message,
    string OkText,
    ConfirmTone Tone,
    Func<Task>? OnConfirm,
    Action? OnDone,
    Action? OnClose);

// Singleton confirm-dialog host: callers hand over OnConfirm for the OK
// button plus optional OnClose and OnDone callbacks.
public sealed class ConfirmStore : Store<ConfirmItem?>
{
    private long _nextId;

    /// <summary>
    /// No dialog is open until Require is called.
    /// </summary>
    public ConfirmStore() : base(null)
    {
    }

    public ConfirmItem? Current => State;

    public ConfirmItem Require(
        string title,
        string message,
        string okText,
        ConfirmTone tone = ConfirmTone.Warn,
        Func<Task>? onConfirm = null,
        Action? onDone = null,
        Action? onClose = null)
    {
        // Pre-increment starts Ids at 1 and gives every request a new one, so a replaced item
        // never matches the current item's Id.
        var item = new ConfirmItem(++_nextId, title, message, okText, tone, onConfirm, onDone, onClose);
        Replace(item);
        return item;
    }

    public void Close()
    {
        // A repeated Close with nothing open returns before calling Replace.
        if (State is null)
        {
            return;
        }
        Replace(null);
    }
}
