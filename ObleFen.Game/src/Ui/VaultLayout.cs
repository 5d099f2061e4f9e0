#nullable enable

using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>The vault window's surface geometry, kept apart from its rendering and
/// interaction: the vault and bag grids side by side with the gold band between them, the
/// title bar, and the status areas.</summary>
internal readonly record struct VaultLayout(Point Position)
{
    public const int Cell = 44;
    public const int VaultColumns = 5;
    public const int BagColumns = 6;
    public const int VisibleRows = 7;
    public const int Padding = 14;
    public const int HeaderOffset = 60;
    public const int BagRowGap = 24;
    public const int GoldWidth = 228;
    private const int PaneGap = 16;
    private const int GridOffset = 96;
    private const int WindowHeight = 616;
    private const int GoldHeight = 436;
    private const int ButtonHeight = 28;
    private const int ControlGap = 8;
    private const int AllButtonsOffset = 126;
    private const int AmountGap = 34;

    /// <summary>Window sized for vault + gold + bag.</summary>
    public static Point Size => new(772, WindowHeight);

    public Rectangle Bounds => new(Position, Size);

    /// <summary>The window's title band.</summary>
    public Rectangle TitleBounds => WindowTitleBar.ForWindow(Bounds).Bounds;

    public WindowTitleBar TitleChrome => new(TitleBounds);
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    public Rectangle CloseButton => TitleChrome.CloseButton;
    public Point VaultGridOrigin => new(Position.X + Padding, Position.Y + GridOffset);

    /// <summary>
    /// The bag grid starts 220 + 16 + 228 + 16 = 480 px right of the vault grid, on the same row.
    /// </summary>
    public Point BagGridOrigin =>
        new(VaultGridOrigin.X + (VaultColumns * Cell) + PaneGap + PaneGap + GoldWidth, VaultGridOrigin.Y);

    /// <summary>The shared top metadata row, aligned with the two section labels.</summary>
    public int HeaderY => Position.Y + HeaderOffset;

    /// <summary>The gold band between the grids, aligned with both section labels.</summary>
    public Rectangle GoldBounds =>
        new(VaultGridOrigin.X + (VaultColumns * Cell) + PaneGap, HeaderY, GoldWidth, GoldHeight);

    /// <summary>
    /// Measured from the gold band top, the controls stack as: deposit all 126–154, withdraw all
    /// 162–190, label 204, field 224–252, deposit/withdraw 260–288, refreshing text 300, permission
    /// 324–372, hint 388–436. None of them overlap within the 436 band.
    /// </summary>
    public Rectangle DepositAllButton =>
        new(GoldBounds.X, GoldBounds.Y + AllButtonsOffset, GoldWidth, ButtonHeight);

    public Rectangle WithdrawAllButton =>
        new(GoldBounds.X, DepositAllButton.Bottom + ControlGap, GoldWidth, ButtonHeight);

    public Rectangle AmountField =>
        new(GoldBounds.X, WithdrawAllButton.Bottom + AmountGap, GoldWidth, ButtonHeight);

    public Rectangle DepositButton =>
        new(GoldBounds.X, AmountField.Bottom + ControlGap, 110, ButtonHeight);

    /// <summary>
    /// 110 + 8 + 110 = 228, so this button's right edge meets the band's right edge exactly.
    /// </summary>
    public Rectangle WithdrawButton =>
        new(DepositButton.Right + ControlGap, DepositButton.Y, DepositButton.Width, ButtonHeight);

    public Rectangle BankedReadout => new(GoldBounds.X, GoldBounds.Y + 26, GoldWidth, 40);

    public Rectangle CarryingReadout => new(GoldBounds.X, GoldBounds.Y + 74, GoldWidth, 40);

    public Point AmountLabelOrigin => new(AmountField.X, AmountField.Y - 20);

    public Point RefreshingOrigin => new(GoldBounds.X, WithdrawButton.Bottom + 12);

    public Rectangle PermissionArea => new(GoldBounds.X, WithdrawButton.Bottom + 36, GoldWidth, 48);

    public Rectangle GoldHintArea => new(GoldBounds.X, GoldBounds.Bottom - 48, GoldWidth, 48);

    public Rectangle NoticeArea => new(Bounds.X + Padding, Bounds.Bottom - ButtonHeight - 38, Size.X - ButtonHeight, 32);

    public Point ProgressOrigin => new(Bounds.X + Padding, Bounds.Bottom - 86);

    public Point FooterOrigin => new(Bounds.X + Padding, Bounds.Bottom - BagRowGap);

    /// <summary>A section origin directly below <paramref name="grid"/>.</summary>
    public static Point BagOrigin(Rectangle grid) => new(grid.X, grid.Bottom + BagRowGap);

    /// <summary>A hint area just under the header row of the section below <paramref name="grid"/>.</summary>
    public static Rectangle BagHintArea(Rectangle grid) =>
        new(grid.X, BagOrigin(grid).Y + HeaderOffset + 8, grid.Width, 32);

    /// <summary>A window's shared section action, placed on its bag-section header row.</summary>
    public static Rectangle BagsButton(Rectangle bagGrid) =>
        new(
            bagGrid.Right - HeaderOffset,
            BagOrigin(bagGrid).Y + (BagRowGap / 2),
            HeaderOffset,
            ButtonHeight
        );
}
