using ObleFen.Net.Wire;
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>Crafting preview (demo only) - either the built-in sample set, or a
/// server's `/craftlist` saved to the file that FENVOFEN_CRAFT_SNAPSHOT points at.
/// Every recipe counts as available and none is cooling down, so both tabs and
/// every row state show at once; Craft buttons are inert - nothing crafts here.</summary>
public sealed class CraftDemoScene : IScene
{
    private const int PreviewMaterialCount = 10;
    private const int PreviewGold = 300;
    private readonly UiContext _ui;
    private readonly CraftWindow _window;

    public CraftDemoScene(UiContext ui, bool nearBench)
    {
        _ui = ui;
        _window = new CraftWindow(ui, preferences: null);
        _window.Show();
        CraftSnapshot? snapshot = LoadSnapshot(out string notice) ?? CraftSnapshot.Parse(DemoFixtures.Read("craft-sample"));
        // Case-insensitive, so bench names differing only in case count once; empty names are
        // skipped below.
        HashSet<string> benches = new(StringComparer.OrdinalIgnoreCase);
        if (nearBench)
        {
            benches.Add("Preview bench"); // covers the synthetic snapshot
            foreach (CraftRecipe recipe in snapshot?.Recipes ?? [])
                if (recipe.Bench.Length > 0) benches.Add(recipe.Bench);
        }
        // Every material lookup reports the same count, whatever its id.
        _window.Refresh(snapshot, _ => PreviewMaterialCount, PreviewGold, benches, notice);
    }

    /// <summary>The captured list: missing file or bad JSON falls back to the sample set (with a notice - the tabs still show either way).</summary>
    private static CraftSnapshot? LoadSnapshot(out string notice)
    {
        notice = "";
        string? path = Environment.GetEnvironmentVariable("FENVOFEN_CRAFT_SNAPSHOT");
        // An unset or empty variable gives no snapshot and an empty notice, so the sample set
        // shows silently.
        if (path is not { Length: > 0 }) return null;
        try
        {
            CraftSnapshot? snapshot = CraftSnapshot.Parse(File.ReadAllText(path));
            // Unparseable text also returns null, so the sample set shows, this time with a
            // notice.
            if (snapshot is null) notice = "Invalid craft preview snapshot.";
            return snapshot;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            notice = "Could not read craft preview snapshot.";
            return null;
        }
    }

    public IScene NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer) => _window.Update(pointer);
    public void OnTextInput(char character) { }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        canvas.DrawNineSlice("ui.backdrop", new(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        _window.Draw(canvas);
    }
}
