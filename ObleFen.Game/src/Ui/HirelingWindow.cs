/*
 * Draws and drives the hireling inspector, a paged sheet showing one hireling's header bars,
 * stats, a scrollable two-column skill grid and six equipment wells, plus a dismissal
 * confirmation. Open state, the current page and any pending dismissal live in the
 * HirelingInspection sheet. The window itself keeps only the hovered pointer point and the first
 * visible skill line. Update stores the pointer, resets scrolling when the slot changes, and turns
 * clicks into sheet actions or outgoing messages. Draw reads the point Update last stored for
 * hover highlights and the tooltip, and all geometry comes from a HirelingWindowLayout rebuilt
 * from the current bounds.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

// Resource naming and tint by class: stamina classes take the stamina tint,
// every other class the magic tint.
public static class HirelingResource
{
    public static string Label(string className)
        => HirelingResourceInfo.ForClass(className).Label;
    public static string Name(string className)
        => HirelingResourceInfo.ForClass(className).Name;
    /// <summary>
    /// The Stamina entry is tested by equality, and anything else ForClass returns gets SpTint.
    /// </summary>
    public static Color Tint(string className)
        => HirelingResourceInfo.ForClass(className) == HirelingResourceInfo.Stamina
        ? UiTheme.StaminaTint : UiTheme.SpTint;
}

// The hireling inspector.
public sealed class HirelingWindow : IWindow, IKeyboardTarget
{
    readonly UiContext _ui;
    /// <summary>
    /// Measures text width at a given scale with the UI font, for right-aligned boxes and for Fit
    /// truncation.
    /// </summary>
    readonly System.Func<string, int, int> _measureText;
    readonly HirelingInspection _sheet;
    /// <summary>
    /// Slot seen by the previous Update; starting at -1 makes any non-negative first slot count as
    /// a change.
    /// </summary>
    int _lastSlot = -1;
    /// <summary>
    /// Pointer point while it is inside the open, focused window; (-1,-1) marks no hover.
    /// </summary>
    Point _mouse = new(-1, -1);
    /// <summary>
    /// Index of the top visible skill line, where each line holds two skill cards.
    /// </summary>
    int _firstSkillRow;

    // Stat tone ramp: strength red, defense orange, intelligence violet,
    // magic-defense blue, crit gold, evasion teal, health green.
    static Color StatColor(string key) => key switch
    {
        "str" => UiTheme.HpTint,
        "def" => new Color(205, 148, 80),
        "int" => new Color(164, 125, 217),
        "mdef" => UiTheme.SpTint,
        "aim" => UiTheme.GoldTint,
        "eva" => new Color(96, 196, 196),
        "hp" => new Color(93, 191, 110),
        _ => UiChrome.Muted
    };

    /// <summary>
    /// When no sheet is passed, a fresh HirelingInspection is created and the window holds its own
    /// state.
    /// </summary>
    public HirelingWindow(UiContext ui, HirelingInspection sheet = null)
    {
        _ui = ui; _measureText = (text, scale) => _ui.Font.Measure(text, scale); _sheet = sheet ?? new HirelingInspection();
    }

    public Point Position { get; set; } = new Point(24, 52);
    public bool Open => _sheet.Open;
    public int Slot => _sheet.Slot;
    public string Key { get { return "hireling"; } }
    public Point Size { get { return new Point(HirelingWindowLayout.Width, HirelingWindowLayout.Height); } }
    public Rectangle Bounds { get { return new Rectangle(Position, Size); } }
    /// <summary>
    /// Rebuilt on every access from Bounds, so changing Position moves every sub-rectangle at once.
    /// </summary>
    HirelingWindowLayout Layout { get { return new HirelingWindowLayout(Bounds); } }
    public WindowTitleBar TitleChrome { get { return Layout.Chrome; } }
    public Rectangle TitleBar { get { return Layout.TitleDrag; } }
    public void Show(int slot) => _sheet.Show(slot);
    public void Close() => _sheet.Close();
    public int FirstSkillRow => _firstSkillRow;

    public void ClearHover() => _mouse = new Point(-1, -1);

    // Equipped-gear index under this point, -1 outside the well row or while
    // a dismissal is awaiting confirmation.
    public int EquipColumnAt(int x, int y)
    {
        if (!Open || _sheet.DismissName != null) return -1;
        var layout = Layout;
        // Six equip columns, in the same order as EquipLabels and DrawEquipment.
        for (int column = 0; column < 6; column++)
            if (layout.EquipTile(column).Contains(x, y)) return column;
        return -1;
    }

    public bool OverPaperDoll(int x, int y) => EquipColumnAt(x, y) >= 0;

    /// <summary>
    /// Null when no well is hovered, a dismissal is pending, nothing is selected, or the slot holds
    /// an empty string.
    /// </summary>
    public string HoveredItem => EquipColumnAt(_mouse.X, _mouse.Y) is var c && c >= 0
        ? _sheet.Selected?.Equip?.At(c) is { Length: > 0 } item ? item : null : null;

    public OutgoingMessage Update(PointerTracker pointer, bool focused = true)
    {
        // The point is kept only when focused, open and inside the bounds; otherwise the sentinel
        // clears all hover effects.
        _mouse = focused && Open && pointer.Inside && Bounds.Contains(pointer.X, pointer.Y)
            ? new Point(pointer.X, pointer.Y)
            : new Point(-1, -1);
        // A different hireling slot sends the skill list back to its top.
        if (_lastSlot != Slot)
        {
            _lastSlot = Slot;
            _firstSkillRow = 0;
        }

        var layout = Layout;
        // Skills sit two per line, so the count rounds up: 5 skills give (5+1)/2 = 3 lines.
        int lines = ((_sheet.Selected?.Skills?.Count ?? 0) + 1) / 2;
        int maxLine = System.Math.Max(0, lines - layout.VisibleSkillRows);
        // Runs even while closed, so a stale offset is pulled back in range after the skill list
        // shrinks; with 3 lines and 2 visible rows the offset can reach 1.
        _firstSkillRow = System.Math.Clamp(_firstSkillRow, 0, maxLine);
        if (!Open || !Bounds.Contains(_mouse))
            return null;
        if (layout.SkillViewport.Contains(_mouse))
            _firstSkillRow = System.Math.Clamp(_firstSkillRow - pointer.ScrollDelta, 0, maxLine);
        if (!pointer.Clicked)
            return null;
        // Close always remains available. Confirmation keeps its own explicit
        // choices and drops every other button.
        if (TitleChrome.HitClose(_mouse))
        {
            Close();
            return null;
        }
        if (_sheet.DismissName != null)
        {
            if (layout.Cancel.Contains(_mouse))
                _sheet.CancelDismiss();
            else if (layout.Confirm.Contains(_mouse))
                return _sheet.ConfirmDismiss();
            return null;
        }
        if (layout.Previous.Contains(_mouse))
            _sheet.Page(-1);
        else if (layout.Next.Contains(_mouse))
            _sheet.Page(1);
        else if (layout.AutoEquip.Contains(_mouse))
            return _sheet.AutoEquip();
        else if (layout.Dismiss.Contains(_mouse))
            _sheet.RequestDismiss();
        return null;
    }

    public void Draw(SpriteBatch batch, ItemInfo hoveredInfo = null)
        => Draw(new SpriteBatchUiCanvas(_ui, batch), hoveredInfo);

    public void Draw(IUiCanvas canvas, ItemInfo hoveredInfo = null)
    {
        // Nothing is drawn when closed or when the sheet has no selected view.
        if (!Open || _sheet.SelectedView is not { } view) return;
        var layout = Layout;
        var hireling = view.Hireling;
        Chrome(canvas, "ui.panel", Bounds);
        TitleChrome.Draw(
            canvas, _ui.Font, "PARTY > HIRELING", _mouse, TitleBar);
        Button(canvas, layout.Previous, "<", _sheet.CanPage);
        Button(canvas, layout.Next, ">", _sheet.CanPage);
        TextIn(canvas, $"{_sheet.Index + 1} / {_sheet.Count}",
            layout.PagerCount, UiChrome.Muted);

        Chrome(canvas, "ui.slot.filled", layout.Portrait);
        // The portrait key is the class name plus a fixed suffix; if the canvas reports it drew
        // nothing, a blue placeholder fills in.
        if (!canvas.DrawPortrait(
            hireling.Class + "-F1-S", layout.Portrait, Color.White))
        {
            canvas.FillPlaceholder(layout.PortraitPlaceholder, Color.CornflowerBlue);
        }
        TextIn(canvas, hireling.Name, layout.IdentityName, Color.White, 2);
        TextIn(canvas, hireling.Class, layout.IdentityClass, UiTheme.GoldTint);
        Chrome(canvas, "ui.tab.active", layout.LevelBadge);
        TextIn(canvas, $"LV {hireling.Level}", layout.LevelLabel, Color.White);
        HeaderBar(canvas, layout, 0, "HEALTH", view.Health, hireling.CurHp, hireling.MaxHp, UiTheme.HpTint);
        // The resource bar's name and tint follow the class, and a zero maximum adds hatch pips to
        // mark the bar as empty.
        HeaderBar(canvas, layout, 1, HirelingResource.Name(hireling.Class), view.Mana,
            hireling.CurSp, hireling.MaxSp, HirelingResource.Tint(hireling.Class), hireling.MaxSp == 0);
        HeaderBar(canvas, layout, 2, "EXPERIENCE", view.Experience,
            view.ExperienceProgress.Item1, view.ExperienceProgress.Item2, UiTheme.GoldTint);
        // The numeric experience text comes from StatBarModel, not from view.Experience, and goes
        // in the bar's progress text area.
        TextIn(canvas, StatBarModel.Experience(hireling.Exp, hireling.ExpNeeded, hireling.IsMaxLevel).Text,
            layout.HeaderProgressText(2), UiTheme.GoldTint);

        UiChrome.Section(canvas, _ui.Font, new Rectangle(layout.Stats.X, layout.Stats.Y, layout.Stats.Width, 24),
            "Stats", "");
        UiChrome.Section(canvas, _ui.Font, new Rectangle(layout.Skills.X, layout.Skills.Y, layout.Skills.Width, 24),
            "Skills", "");
        UiChrome.Section(canvas, _ui.Font, layout.EquipmentTitle,
            "Equipment", "");
        Chrome(canvas, "ui.divider",
            new Rectangle(Bounds.X + 14, layout.Stats.Y - 14, Bounds.Width - 28, 3));
        Chrome(canvas, "ui.divider.vertical",
            new Rectangle(layout.Stats.Right + 8, layout.Stats.Y, 3, layout.Stats.Height));
        Chrome(canvas, "ui.divider.vertical",
            new Rectangle(layout.Skills.Right + 8, layout.Skills.Y, 3, layout.Skills.Height));
        DrawStats(canvas, view, layout);
        DrawSkills(canvas, view, layout);
        DrawEquipment(canvas, view, layout);

        if (HoveredItem is { } itemName && _sheet.DismissName == null)
        {
            // The column is recomputed from the same mouse point, so the catalog matches the slot
            // that gave itemName.
            var catalog = view.Hireling.EquipmentInfoAt(EquipColumnAt(_mouse.X, _mouse.Y))?.Catalog;
            DrawTooltip(canvas, itemName, hoveredInfo, catalog, layout);
        }
    }

    void DrawStats(IUiCanvas canvas, HirelingView view, HirelingWindowLayout layout)
    {
        string pool = "EV pool " + StatLabel.Dash(view.EvUsed) + " / " + StatLabel.Dash(view.EvTotal);
        // Right-aligned: the box starts at the EvPool right edge minus the measured width of the
        // text.
        TextIn(canvas, pool, new Rectangle(layout.EvPool.Right - _measureText(pool, 1),
            layout.EvPool.Y, _measureText(pool, 1), layout.EvPool.Height), UiChrome.Muted);
        var stats = view.Stats;
        for (int i = 0; i < stats.Count; i++)
        {
            var line = stats[i];
            string effective = StatLabel.Dash(line.Effective);
            // Fixed stats draw their value at normal scale and others at double scale; the value
            // box is sized from that measured width so the name and role boxes fit beside it.
            int scale = line.IsFixed ? 1 : 2;
            var valueBox = layout.StatValue(i, _measureText(effective, scale));
            // A fixed stat is always labelled Speed and shows only its value and a class chip,
            // with no IV chip or EV bar.
            if (line.IsFixed)
            {
                TextIn(canvas, "Speed", layout.StatName(i, valueBox), UiChrome.Muted);
                TextIn(canvas, effective, valueBox, Color.White);
                Chip(canvas, "Fixed by class", layout.FixedStatChip(i), UiTheme.SpTint);
                continue;
            }
            Chrome(canvas, "ui.bar.fill", layout.StatMarker(i), StatColor(line.Key));
            TextIn(canvas, line.Label, layout.StatName(i, valueBox), Color.White);
            TextIn(canvas, effective, valueBox, UiTheme.GoldTint, scale);
            TextIn(canvas, line.Role, layout.StatRole(i, valueBox), UiChrome.Muted);
            Chip(canvas, "IV " + StatLabel.Dash(line.Iv), layout.StatIvChip(i), StatColor(line.Key));
            // A missing EV or cap becomes 0, which Progress draws as an empty frame.
            Progress(canvas, layout.StatEvProgress(i), line.Ev ?? 0, line.EvCap ?? 0, StatColor(line.Key));
            TextIn(canvas, "EV " + StatLabel.Dash(line.Ev) + "/" + StatLabel.Dash(line.EvCap),
                layout.StatEvLabel(i), UiChrome.Muted);
        }
    }

    void DrawSkills(IUiCanvas canvas, HirelingView view, HirelingWindowLayout layout)
    {
        string progress = $"{view.UnlockedSkills} of {view.Skills.Count} unlocked";
        TextIn(canvas, progress, new Rectangle(layout.SkillCount.Right - _measureText(progress, 1),
            layout.SkillCount.Y, _measureText(progress, 1), layout.SkillCount.Height), UiChrome.Muted);
        var skills = view.Skills;
        // With no skills this message shows and the loop below stops at once.
        if (skills.Count == 0) TextIn(canvas, "No skill kit", layout.SkillViewport, UiChrome.Muted);
        // Rows map to skill indices from the scroll line: with _firstSkillRow 1 and 2 visible
        // lines, rows 0-3 show skills 2-5, stopping early at the end of the list.
        for (int row = 0; row < layout.VisibleSkillRows * 2; row++)
        {
            int index = _firstSkillRow * 2 + row;
            if (index >= skills.Count) break;
            var card = skills[index];
            var rect = layout.SkillCard(row);
            var skill = card.State;
            Chrome(canvas, skill.Unlocked ? "ui.inset" : "ui.card.locked", rect);
            var emblem = layout.SkillIcon(rect);
            string key = skill.Unlocked ? HirelingSkills.EmblemFor(skill.Name) : "ui.icon.lock";
            canvas.DrawIcon(key, emblem, skill.Unlocked ? Color.White : UiChrome.Muted, null);
            TextIn(canvas, skill.Name, layout.SkillName(rect), skill.Unlocked ? Color.White : UiChrome.Muted);
            if (!skill.Unlocked)
            {
                ProseIn(canvas, card.UnlockSummary, layout.SkillUnlock(rect), UiTheme.GoldTint);
                TextIn(canvas, card.ProgressionPreview, layout.LockedSkillPreview(rect), UiChrome.Muted);
            }
            else
            {
                TextIn(canvas, card.Subtitle, layout.SkillSubtitle(rect), UiChrome.Muted);
                TextIn(canvas, $"{skill.Level}/{skill.LevelCap}", layout.SkillLevel(rect), Color.White);
                Progress(canvas, layout.SkillProgress(rect), skill.Level, skill.LevelCap, UiTheme.GoldTint);
                TextIn(canvas, card.CostSummary, layout.SkillCost(rect), UiTheme.GoldTint);
                // Each band covers a level range; the band marked Current gets a tooltip backdrop
                // and brighter text.
                for (int band = 0; band < card.Bands.Count; band++)
                {
                    var bandView = card.Bands[band];
                    var bandRect = layout.SkillBand(rect, band, card.Bands.Count);
                    if (bandView.Current) Chrome(canvas, "ui.tooltip", bandRect);
                    TextIn(canvas, $"{bandView.MinLevel}-{bandView.MaxLevel}",
                        layout.SkillBandLabel(bandRect), bandView.Current ? UiTheme.GoldTint : UiChrome.Muted);
                    ProseIn(canvas, bandView.Description, layout.SkillBandDescription(bandRect),
                        bandView.Current ? Color.White : UiChrome.Muted);
                }
            }
        }

        int lines = (skills.Count + 1) / 2;
        // The scrollbar appears only when lines exceed the visible rows, and the thumb comes from
        // the line count and offset.
        if (lines > layout.VisibleSkillRows)
        {
            Chrome(canvas, "ui.scrollbar.track", layout.SkillScrollTrack);
            Chrome(canvas, "ui.scrollbar.thumb", layout.SkillScrollThumb(lines, _firstSkillRow));
        }
    }

    /// <summary>
    /// Labels by equip column, in the same 0-5 order as view.Equipment.
    /// </summary>
    static readonly string[] EquipLabels = { "Weapon", "Off-hand", "Helm", "Armor", "Boots", "Jewelry" };

    void DrawEquipment(IUiCanvas canvas, HirelingView view, HirelingWindowLayout layout)
    {
        for (int column = 0; column < 6; column++)
        {
            // An empty string marks an empty slot.
            string equipped = view.Equipment[column];
            var box = layout.EquipWell(column);
            Chrome(canvas, equipped.Length > 0 ? "ui.slot.filled" : "ui.slot.empty", box);
            if (equipped.Length > 0)
            {
                var catalog = view.Hireling.EquipmentInfoAt(column)?.Catalog;
                // If no item icon is drawn, the item name's first letter stands in.
                if (!UiTheme.DrawItemIcon(canvas, ItemSprites.Key(catalog), ItemSprites.FrameTier(catalog), box, Color.White, null))
                    TextIn(canvas, equipped[..1], layout.EquipEmptyMark(column), UiChrome.Muted);
            }
            else TextIn(canvas, "+", layout.EquipEmptyMark(column), UiChrome.Muted);
            TextIn(canvas, EquipLabels[column], layout.EquipLabel(column), UiChrome.Muted);
            TextIn(canvas, equipped.Length > 0 ? equipped : "Empty",
                layout.EquipName(column), equipped.Length > 0 ? Color.White : UiChrome.Muted);
        }

        Button(canvas, layout.AutoEquip, "AUTO-EQUIP BEST", true, UiTheme.GoldTint);
        // Whether the button is enabled comes from the sheet's CanDismiss; quest-bound hirelings
        // get a different label.
        Button(canvas, layout.Dismiss, view.Hireling.IsQuestBound ? "Quest-bound hireling" : "Dismiss hireling",
            _sheet.CanDismiss, UiTheme.HpTint);
        // While a dismissal is pending, the confirmation is drawn last, on top of the equipment
        // controls, with its own Confirm and Cancel buttons.
        if (_sheet.DismissName is { } name)
        {
            Chrome(canvas, "ui.inset", layout.Confirmation);
            ProseIn(canvas, "Dismiss " + name + "? Permanent. Equipped gear returns to your bag.",
                layout.DismissMessage, Color.White);
            Button(canvas, layout.Confirm, "Dismiss", true, UiTheme.HpTint);
            Button(canvas, layout.Cancel, "Cancel", true);
        }
    }

    void DrawTooltip(IUiCanvas canvas, string item, ItemInfo info, ItemCatalogData catalog, HirelingWindowLayout layout)
    {
        var box = layout.EquipmentTooltip;
        Chrome(canvas, "ui.tooltip", box);
        string rarity = ItemSprites.RarityGradeLabel(catalog);
        string rarityPrefix = rarity.Length > 0 ? rarity + ", " : "";
        // Until item info arrives the tooltip shows a loading note; the rarity part is left out
        // when the catalog yields an empty grade label.
        string text = info == null
            ? item + " - loading details"
            : $"{item}: {info.Category}, {rarityPrefix}{info.Weight}. STR {info.Stats.Strength}, DEF {info.Stats.Defense}, INT {info.Stats.Intelligence}, M.DEF {info.Stats.MagicDefense}, Crit {info.Stats.Aim}, EVA {info.Stats.Evasion}, HP {info.Stats.Hp}. {info.Description}";
        ProseIn(canvas, text, layout.TooltipText, Color.White);
    }

    /// <summary>
    /// Draws header row index as a muted label, a value box sized from its measured width, and a
    /// progress bar.
    /// </summary>
    void HeaderBar(
        IUiCanvas canvas, HirelingWindowLayout layout,
        int index, string label, string value, int current, int max, Color tint, bool empty = false)
    {
        TextIn(canvas, label, layout.HeaderLabel(index), UiChrome.Muted);
        TextIn(canvas, value, layout.HeaderValue(index, _measureText(value, 1)), Color.White);
        Progress(canvas, layout.HeaderProgress(index), current, max, tint);
        if (empty)
            for (int pip = 0; pip < layout.HeaderHatchCount(index); pip++)
                Chrome(canvas, "ui.bar.pip.frame", layout.HeaderHatchPip(index, pip), UiChrome.Muted);
    }

    void Progress(IUiCanvas canvas, Rectangle box, int current, int max, Color tint)
    {
        Chrome(canvas, "ui.bar.frame", box);
        // A zero or negative max or current leaves only the frame, which also keeps the ratio from
        // dividing by zero; 5 of 20 passes 0.25 to ProgressFill.
        if (max <= 0 || current <= 0) return;
        var fill = HirelingWindowLayout.ProgressFill(box, (double)current / max);
        // A fill of zero width is skipped.
        if (fill.Width > 0) Chrome(canvas, "ui.bar.fill", fill, tint);
    }

    void Button(
        IUiCanvas canvas, Rectangle box, string text, bool enabled, Color? tint = null)
    {
        UiChrome.Button(canvas, _ui.Font, box, text, _mouse, enabled, tint);
    }

    void Chip(IUiCanvas canvas, string text, Rectangle box, Color tint)
    {
        Chrome(canvas, "ui.tab.active", box, tint);
        TextIn(canvas, text, HirelingWindowLayout.ChipText(box), Color.White);
    }

    void Chrome(IUiCanvas canvas, string key, Rectangle rect, Color? tint = null)
        => canvas.DrawNineSlice(key, rect, tint ?? Color.White, null);

    /// <summary>
    /// Truncates to the box width, then centres vertically: a 24-high box with line height 10 at
    /// scale 2 gives an offset of (24-20)/2 = 2, and a taller line is pinned to the box top.
    /// </summary>
    void TextIn(IUiCanvas canvas, string text, Rectangle box, Color color, int scale = 1)
        => canvas.Text(Fit(text, box.Width, scale),
            box.X, box.Y + System.Math.Max(0, (box.Height - _ui.Font.LineHeight * scale) / 2),
            color, scale);

    string Fit(string text, int width, int scale = 1, bool hasMore = false)
        => UiTextLayout.Fit(text, width, _measureText, scale, hasMore);

    /// <summary>
    /// Wraps to the box width and shows as many lines as the height allows; five wrapped lines in a
    /// box three lines high show three, the third passed through Fit with hasMore set.
    /// </summary>
    void ProseIn(IUiCanvas canvas, string text, Rectangle box, Color color)
    {
        var lines = _ui.Font.Wrap(text, box.Width);
        int visible = System.Math.Min(lines.Count, box.Height / _ui.Font.LineHeight);
        for (int i = 0; i < visible; i++)
            canvas.Text(i == visible - 1 && lines.Count > visible ? Fit(lines[i], box.Width, hasMore: true) : lines[i],
                box.X, box.Y + i * _ui.Font.LineHeight, color);
    }
}
