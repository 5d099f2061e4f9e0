using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// Where a fighter's nameplate and HP pip draw — HUD over the battlefield: nameplates above the sprite,
/// and HP pips on living hostile mobs. A pure function of one x/y and the sprite's drawn bounds.
/// </summary>
public readonly struct BattleUnitLabelLayout
{
    /// <param name="x">Pixel x, as <see cref="Combatant.X"/> stores it.</param>
    /// <param name="y">Pixel y.</param>
    /// <remarks>Uses the flat placeholder frame as the sprite bounds.</remarks>
    public BattleUnitLabelLayout(int x, int y)
        : this(x, y, WorldSim.BattleRenderSystem.PlaceholderBounds(new Position(x, y), large: false))
    {
    }

    /// <param name="x">Pixel x.</param>
    /// <param name="y">Pixel y.</param>
    /// <param name="spriteBounds">The sprite's own drawn rectangle, which the nameplate clears.</param>
    public BattleUnitLabelLayout(int x, int y, Rectangle spriteBounds)
    {
        // Positions snap to a 32px grid. For example, tile (2, 3) gives a tile rectangle at (64,
        // 96), and the HP strip becomes (65, 122, 30, 4).
        var (tileX, tileY) = WorldAnchor.TileOf(x, y);
        Tile = new Rectangle(tileX * 32, tileY * 32, 32, 32);
        SpriteBounds = spriteBounds;
        // The strip is inset 1px left and right and ends 2px above the tile's bottom edge.
        HpBounds = new Rectangle(Tile.X + 1, Tile.Bottom - 6, Tile.Width - 2, 4);
    }

    /// <summary>The same layout off a real sprite's frame.</summary>
    public static BattleUnitLabelLayout FromSprite(int x, int y, Rectangle bounds, bool large, int footOffset = 0) =>
        new(x, y, WorldSim.BattleRenderSystem.FrameBounds(new Position(x, y), bounds, large, footOffset));
    /// <summary>The map tile the server position falls in, in pixels — the HP bar's anchor cell.</summary>
    public Rectangle Tile { get; }

    /// <summary>The sprite's drawn rectangle the nameplate clears — see <see cref="BattleRenderSystem.FrameBounds"/>.</summary>
    public Rectangle SpriteBounds { get; }

    /// <summary>The small dark plate behind a nameplate: sized to fit but capped at 1088px.</summary>
    public Rectangle PlateBounds(int textWidth)
    {
        // The 8 extra pixels are 4px of padding per side, matching the text drawn at plate.X + 4.
        // For example, 50px of text gives a 58px plate.
        var width = Math.Min(textWidth + 8, FenvofenGame.LogicalWidth);
        return new Rectangle(
            Math.Clamp(SpriteBounds.Center.X - width / 2, 0, FenvofenGame.LogicalWidth - width),
            Math.Clamp(SpriteBounds.Top - 22, 0, 748),
            width,
            20);
    }
    /// <summary>The HP strip at the tile's foot.</summary>
    public Rectangle HpBounds { get; }

    /// <summary>
    /// The HP bar drawn for a living mob fighter with a positive max HP, or empty otherwise.
    /// </summary>
    public Rectangle HpBarBounds(Combatant? combatant) =>
        combatant is null || !combatant.IsMob || combatant.Dead || combatant.MaxHp <= 0
            ? Rectangle.Empty
            : HpBounds;

    /// <summary>
    /// Draws one fighter's HUD label and HP pip, per <paramref name="combatant"/>'s kind and health.
    /// </summary>
    /// <param name="showName">
    /// When false only the HP pip draws — used when a chat bubble already shows the speaker's name,
    /// so no second plate stacks on top of it.
    /// </param>
    public void Draw(UiContext ui, SpriteBatch batch, Combatant? combatant, bool showName = true) =>
        Draw(new SpriteBatchUiCanvas(ui, batch), ui.Font, combatant, showName);

    /// <summary>Draws through the backend-neutral canvas used for checked runtime captures.</summary>
    public void Draw(IUiCanvas canvas, BitmapFont font, Combatant? combatant, bool showName = true)
    {
        if (showName)
        {
            DrawName(canvas, font, combatant);
        }

        DrawHp(canvas, combatant);
    }

    /// <summary>Draws just the nameplate; nothing for a dead fighter.</summary>
    public void DrawName(IUiCanvas canvas, BitmapFont font, Combatant? combatant)
    {
        // A null or dead combatant gets no nameplate.
        if (combatant is null || combatant.Dead)
        {
            return;
        }

        var plate = PlateBounds(font.Measure(combatant.Name));
        canvas.DrawNineSlice("ui.tooltip", plate, Color.White * 0.8f);
        canvas.TextShadowedClipped(
            combatant.Name,
            plate.X + 4,
            plate.Y + 2,
            combatant.IsMob ? Color.Salmon : Color.White,
            1f, plate);
    }

    /// <summary>Draws just the HP pip, when there is one to draw.</summary>
    public void DrawHp(IUiCanvas canvas, Combatant? combatant)
    {
        var barBounds = HpBarBounds(combatant);
        // Past this check, combatant is non-null with a positive MaxHp, because HpBarBounds
        // returns Empty otherwise.
        if (barBounds == Rectangle.Empty)
        {
            return;
        }

        var frame = HpBounds;
        // The frame is 1px larger on every side and is drawn first, so the dark track and the fill
        // sit on top of it.
        frame.Inflate(1, 1);
        canvas.DrawNineSlice("ui.bar.pip.frame", frame, Color.White);
        canvas.DrawNineSlice("ui.bar.pip.fill", HpBounds, new Color(13, 18, 28));
        var fill = HpBounds;
        // Integer math rounds down. For example, 37 of 120 HP on a 30px strip gives 37 × 30 / 120
        // = 9px. The clamp bounds HP above max or below zero.
        fill.Width = Math.Clamp(combatant!.CurHp * fill.Width / combatant.MaxHp, 0, fill.Width);
        // A zero-width fill is skipped rather than drawn.
        if (fill.Width > 0)
        {
            canvas.DrawNineSlice("ui.bar.pip.fill", fill, UiTheme.HpTint);
        }
    }
}
