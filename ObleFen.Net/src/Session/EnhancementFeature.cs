/*
 * Holds client state for the Enhancement service window. Opening through the service name shows
 * the window, clears the prior result and flags a one-shot refresh. Server messages then push
 * window snapshots or record a result and complete the pending submit.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed class EnhancementFeature : ServerWindowState<EnhancementSnapshot>, IServerWindowFeature
{
    private bool _refresh;

    public bool OpenService(string service, string address)
    {
        if (!string.Equals(service, "Enhancement", StringComparison.OrdinalIgnoreCase)) return false;
        RequestOpen();
        return true;
    }

    public void LeaveScene() => Close();
    public void RequestOpen() { Show(); ClearNotice(); _refresh = true; }
    /// <summary>
    /// The flag is reset on every call, so a refresh asked for while the window is closed is
    /// dropped rather than deferred.
    /// </summary>
    public bool TakeRefreshRequest() { var requested = _refresh && Open; _refresh = false; return requested; }
    public EnhancementResult? Result { get; private set; }
    public void ClearNotice() => Result = null;

    public OutgoingMessage? Submit(EnhancementQuote quote)
    {
        // Returns null, leaving any shown result, when Reply.TryBegin refuses the skills/enhance
        // verb.
        if (!Reply.TryBegin("skills/enhance")) return null;
        ClearNotice();
        return EnhancementRequests.Submit(quote);
    }

    public IReadOnlyList<OutgoingMessage> Handle(string subject, string content)
    {
        if (subject == "zEnhancement"
            && EnhancementSnapshot.Parse(content) is { } state)
            Push(state);
        if (subject == "zEnhancementResult"
            && EnhancementResult.Parse(content) is { } result)
        {
            Result = result;
            Reply.Complete();
        }
        return [];
    }
}
