#nullable enable

using ObleFen.Game.Assets;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>Shared UI font and atlas helpers for bespoke HUD/window renderers.</summary>
public sealed class UiTheme
{
    /// <summary>Atlas keys of the UI bitmap font's data and page.</summary>
    private const string FontDataKey = "ui-16";
    private const string FontPageKey = "ui-16";

    public static readonly Color HpTint = new(198, 65, 78);
    public static readonly Color SpTint = new(62, 142, 208);
    public static readonly Color StaminaTint = new(230, 194, 50);
    public static readonly Color GoldTint = new(224, 200, 120);
    public static readonly Color ParchmentInk = new(58, 43, 29);
    public static readonly Color ParchmentReadyInk = new(52, 104, 49);
    public static readonly Color ObjectiveCompleteTint = new(93, 151, 83);
    public static readonly Color ParchmentHeadingInk = new(91, 57, 28);

    private readonly PakAtlas _atlas;

    private UiTheme(PakAtlas atlas, BitmapFont font)
    {
        _atlas = atlas;
        Font = font;
    }

    public BitmapFont Font { get; }

    public static UiTheme Load(PakAtlas atlas)
    {
        return new(atlas, BitmapFont.Load(atlas, FontDataKey, FontPageKey));
    }

    /// <summary>Draws a UI nine-slice asset from the atlas.</summary>
    public bool DrawNineSlice(SpriteBatch batch, string key, Rectangle dest, Color color, Rectangle? clip = null)
    {
        return _atlas.DrawNineSlice(batch, key, dest, color, clip);
    }

    /// <summary>Draw one item icon by atlas key, tinted by <paramref name="color"/>. Returns
    /// false when the key isn't present.</summary>
    public bool DrawIcon(SpriteBatch batch, string key, Rectangle dest, Color color, Rectangle? clip = null)
    {
        return _atlas.DrawIcon(batch, key, dest, color, clip);
    }

    /// <summary>Draw a skill icon in <paramref name="rect"/>: the rarity frame for
    /// <paramref name="macroTier"/>, then the skill's own emblem inset inside the frame.</summary>
    public static void DrawSkillIcon(IUiCanvas canvas, string emblemKey, int macroTier, Rectangle rect)
    {
        // The frame is drawn at every tier here, including tier 0, unlike DrawItemIcon.
        canvas.DrawNineSlice(
            RarityFrameKey(macroTier),
            rect,
            Color.White
        );
        canvas.DrawIcon(emblemKey, IconWell(rect), Color.White);
    }

    /// <summary>The usable area inside an item or skill frame: the full rect less a 6 px
    /// inset on each edge (at most half the rect's size).</summary>
    internal static Rectangle IconWell(Rectangle rect)
    {
        // The inset is capped at half the rect so the well never has a negative size. A 44×44 rect
        // gives a 32×32 well; a 10×10 rect gives inset 5 and an empty well.
        var inset = new Point(Math.Min(6, rect.Width / 2), Math.Min(6, rect.Height / 2));
        return new Rectangle(
            rect.X + inset.X,
            rect.Y + inset.Y,
            rect.Width - inset.X * 2,
            rect.Height - inset.Y * 2
        );
    }

    /// <summary>The <c>ui.frame.rarity.*</c> key for a macro rarity tier: tiers up to 1 are
    /// <c>common</c>, tier 2 is <c>rare</c>, anything higher is <c>epic</c>.</summary>
    public static string RarityFrameKey(int macroTier)
    {
        // Tier 0 and negative tiers fall under the first arm, so any integer maps to one of the
        // three frame keys.
        var key = macroTier switch
        {
            <= 1 => "common",
            2 => "rare",
            _ => "epic",
        };
        return $"ui.frame.rarity.{key}";
    }

    /// <summary>Draws a gear item's icon: for tiers above zero, the rarity frame with the
    /// item's mark inset inside it; otherwise just the mark. Returns whether the mark itself
    /// was drawn.</summary>
    public static bool DrawItemIcon(
        IUiCanvas canvas,
        string spriteKey,
        int macroTier,
        Rectangle rect,
        Color? tint = null,
        Rectangle? clip = null
    )
    {
        // At tier 0 or below no frame is drawn and the mark fills the whole rect. Otherwise the
        // frame goes first so the mark lands on top of it.
        if (macroTier > 0)
        {
            canvas.DrawNineSlice(RarityFrameKey(macroTier), rect, tint, clip);
            // Shrinking the rect after the frame keeps the mark inside the frame's border.
            rect = IconWell(rect);
        }
        return canvas.DrawIcon(spriteKey, rect, tint, clip);
    }
}
