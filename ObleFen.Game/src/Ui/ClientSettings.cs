using System.Text.Json.Nodes;
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

/// <summary>
/// Per-user client settings: key bindings, last email, bag row, party rail and moved windows.
/// <see cref="Changed"/> fires whenever one of them changes.
/// </summary>
public sealed class ClientSettings
{
    /// <summary>The document read from disk; fields this class does not know are written back verbatim.</summary>
    private readonly JsonObject _saved;
    private string _lastEmail;
    private bool _partyPanelCollapsed;
    /// <summary>Windows away from their default position, in <see cref="WindowLayout.Serialize"/> form.</summary>
    private string _windows;

    /// <summary>Defaults throughout.</summary>
    public ClientSettings() : this(null)
    {
    }

    internal ClientSettings(JsonObject? saved)
    {
        _saved = (JsonObject?)saved?.DeepClone() ?? new JsonObject();
        Keybinds = new InputMap(_saved["keybinds"] as JsonObject);
        _lastEmail = Read<string>("lastEmail") ?? "";
        _partyPanelCollapsed = Read<bool>("partyPanelCollapsed");
        // An absent or unreadable flag keeps the bag row's default.
        if ((_saved["inventory"] as JsonObject)?["bagsVisible"] is JsonValue bags && bags.TryGetValue<bool>(out var visible))
            Inventory.BagsVisible = visible;
        _windows = (_saved["windows"] as JsonObject)?.ToJsonString() ?? "{}";
        // Subscribed after loading, so reading the file raises nothing.
        Keybinds.Changed += OnChanged;
        Inventory.Changed += OnChanged;
    }

    internal event Action? Changed;

    public InputMap Keybinds { get; }
    public InventoryPreferences Inventory { get; } = new();

    public string LastEmail
    {
        get => _lastEmail;
        set { if (_lastEmail != value) { _lastEmail = value; OnChanged(); } }
    }

    public bool PartyPanelCollapsed
    {
        get => _partyPanelCollapsed;
        set { if (_partyPanelCollapsed != value) { _partyPanelCollapsed = value; OnChanged(); } }
    }

    /// <summary>The defaults with each saved position of a known window laid over them, clamped on screen.</summary>
    public IReadOnlyDictionary<string, WindowPos> RestoreWindows(IReadOnlyDictionary<string, WindowPos> defaults,
        IReadOnlyDictionary<string, (int Width, int Height)> sizes, int screenWidth, int screenHeight)
    {
        Dictionary<string, WindowPos> layout = new(defaults);
        foreach (var (key, pos) in WindowLayout.Parse(_windows, sizes, screenWidth, screenHeight))
            layout[key] = pos;
        return layout;
    }

    /// <summary>Keeps only the windows that differ from their default, so changed defaults still apply to the rest.</summary>
    public void SetWindows(IReadOnlyDictionary<string, WindowPos> layout, IReadOnlyDictionary<string, WindowPos> defaults)
    {
        string moved = WindowLayout.Serialize(layout
            .Where(w => !defaults.TryGetValue(w.Key, out var start) || start != w.Value)
            .ToDictionary());
        if (moved == _windows) return;
        _windows = moved;
        OnChanged();
    }

    /// <summary>The settings as the JSON document the store writes.</summary>
    internal JsonObject ToJson()
    {
        var json = (JsonObject)_saved.DeepClone();
        json["lastEmail"] = _lastEmail;
        json["keybinds"] = Keybinds.Overrides(_saved["keybinds"] as JsonObject);
        if (json["inventory"] is not JsonObject inventory)
            json["inventory"] = inventory = new JsonObject();
        inventory["bagsVisible"] = Inventory.BagsVisible;
        json["partyPanelCollapsed"] = _partyPanelCollapsed;
        json["windows"] = JsonNode.Parse(_windows);
        return json;
    }

    private T? Read<T>(string name) =>
        _saved[name] is JsonValue value && value.TryGetValue<T>(out var read) ? read : default;

    private void OnChanged() => Changed?.Invoke();
}
