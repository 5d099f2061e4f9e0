using ObleFen.Net.Lingo;

namespace ObleFen.Net.Protocol;

/// <summary>The content of a message as the text the wire parsers read.</summary>
public static class MusMessageText
{
    public static string Text(MusMessage message) => message.Content switch
    {
        null or LVoid => "",
        LString text => text.Value,
        LSymbol symbol => symbol.Name,
        var value => Lingo(value),
    };

    // Lingo's own notation, so lists and other values keep one stable form.
    private static string Lingo(LValue value) => value switch
    {
        LList list => "[" + string.Join(", ", list.Items.Select(Lingo)) + "]",
        LPropList { Pairs.Count: 0 } => "[:]",
        LPropList props => "[" + string.Join(", ", props.Pairs.Select(p => Lingo(p.Key) + ": " + Lingo(p.Value))) + "]",
        _ => value.ToString() ?? "",
    };
}
