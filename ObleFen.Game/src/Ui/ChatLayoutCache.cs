using System.Runtime.CompilerServices;
using global::ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

// The chat log, pre-wrapped — a message wraps once, then its rows are looked up rather than remeasured on
// every frame and every wheel notch. A message's greedy wrapping depends only on its own text, and a
// `ConditionalWeakTable` carries exactly that entry's lifetime, so a line the feed has forgotten takes its
// wrapped rows with it.
//
// Each channel's rows hold the session's line order, so a channel's feed growing re-extends that channel's
// rows from its remembered message count, and any other change rewrites the channel in full. A line
// carries its channel, so it joins exactly its own channel.
//
// It lives on the view, not in `ChatModel`: the wrapped rows hold an XNA `Color` that cannot cross into
// `ObleFen.Net`.
public sealed class ChatLayoutCache
{
    // A channel's rows, how many feed lines they already cover, and the feed revision they were built from.
    private sealed class Channel
    {
        public List<ChatRow> Rows { get; } = [];

        public int MessageCount { get; set; }

        public long Revision { get; set; } = -1;
    }

    // Keyed by message: one message wraps once whatever the channel does.
    private readonly ConditionalWeakTable<ChatLine, List<ChatRow>>.CreateValueCallback _wrap;

    /// <summary>
    /// Null until the first Update; a later Update with a different model counts as a new feed.
    /// </summary>
    private ChatModel? _owner;
    private readonly ConditionalWeakTable<ChatLine, List<ChatRow>> _messages = new();
    private readonly Dictionary<ChatTab, Channel> _channels = [];

    public ChatLayoutCache(Func<string, int> measure, int maxWidth)
    {
        // Wraps one message on its own and copies the rows into a list of its own, so each message
        // gets its own cached entry.
        _wrap = message => [.. ChatLayout.Rows([message], measure, maxWidth)];
        foreach (ChatTab tab in Enum.GetValues<ChatTab>())
        {
            _channels.Add(tab, new Channel());
        }
    }

    // How many rows one message wrapped to — read by the panel's viewport.
    public int CountRows(ChatLine message) => _messages.GetValue(message, _wrap).Count;

    public IReadOnlyList<ChatRow> RowsOf(ChatTab tab) => _channels[tab].Rows;

    public void Update(ChatModel chat)
    {
        if (!ReferenceEquals(_owner, chat))
        {
            // A different feed: nothing wrapped for the old one carries over.
            if (_owner is not null)
            {
                // Skipped on the first Update, when nothing has been wrapped yet.
                _messages.Clear();
            }
            _owner = chat;
            foreach (Channel channel in _channels.Values)
            {
                // -1 forces a full rebuild of every channel, since extending needs a revision of 0
                // or more.
                channel.Revision = -1;
            }
        }

        // A feed that only gained lines grows each channel from where its own count left off; any other
        // change rebuilds the channel's rows from the start.
        foreach ((ChatTab tab, Channel channel) in _channels)
        {
            long feed = chat.RevisionOf(tab);
            if (channel.Revision == feed)
            {
                continue;
            }

            IReadOnlyList<ChatLine> lines = chat.Lines(tab);
            long gained = channel.Revision >= 0 ? feed - channel.Revision : 0;
            bool extended = channel.Revision >= 0 && gained == lines.Count - channel.MessageCount;

            int from = extended ? channel.MessageCount : 0;
            if (!extended)
            {
                channel.Rows.Clear();
            }
            for (int index = from; index < lines.Count; index++)
            {
                // GetValue wraps a message only the first time it is seen; a rebuild reuses the
                // cached rows.
                channel.Rows.AddRange(_messages.GetValue(lines[index], _wrap));
            }
            channel.MessageCount = lines.Count;
            channel.Revision = feed;
        }
    }
}
