/*
 * Drives the auction board window. OpenService accepts only the "market" service, records the NPC
 * address it was opened for and calls Show. Submit lets a board request through only while no
 * other reply is pending. Handle takes a parsed zMarket reply, pushes it, caches each listing's
 * item info, and then commits the requested NPC and releases the pending reply. An sqa line
 * starting with '*' also releases the reply.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The auction board: one Market window per session, keyed by the NPC whose
/// board is open.</summary>
public sealed class MarketFeature : ServerWindowState<MarketDef>, IServerWindowFeature
{
    readonly WindowFeatureContext context;
    string _requestedNpc;

    public MarketFeature(WindowFeatureContext context)
    {
        this.context = context;
        _requestedNpc = "";
        Npc = "";
    }

    public string Npc { get; private set; }

    public bool OpenService(string service, string address)
    {
        if (service != "market") return false;
        _requestedNpc = address;
        Show();
        return true;
    }

    /// <summary>A board request is gated by the single pending reply.</summary>
    public OutgoingMessage? Submit(OutgoingMessage message) => Reply.TryBegin("market") ? message : null;

    public override void Close()
    {
        ClearSnapshot();
        Npc = "";
        _requestedNpc = "";
    }

    public void Dismiss() => Close();

    public IReadOnlyList<OutgoingMessage> Handle(string subject, string content)
    {
        // An unparsable zMarket body changes nothing and leaves the reply pending. A '*' sqa line
        // frees the gate so later requests are not blocked.
        if (subject == "zMarket")
        {
            var def = MarketDef.ParseStructured(content);
            if (def is not null)
            {
                Push(def);
                foreach (var listing in def.Listings)
                    if (listing.Info is { } info) context.CacheItemInfo(listing.Item, info);
                // Npc changes only once a board has arrived, so it names the board on show rather
                // than one merely asked for.
                Npc = _requestedNpc;
                Reply.Complete();
            }
        }
        else if (subject == "sqa" && content.StartsWith('*'))
            Reply.Complete();
        return [];
    }
}
