using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>What the player picked in the battle command HUD.</summary>
public readonly record struct BattleChoice(
    BattleChoiceKind Kind,
    string SkillName = "",
    int ItemSlot = 0);

/// <summary>
/// FSO-style battle command menu: Attack / Skill / Item / Defend / Run as a vertical
/// command stack, with Skill and Item drawing replacement submenus that list the
/// actor's offers — each with its cost or count.
/// </summary>
public sealed class BattleCommandMenu
{
    private const int IconSize = 20;

    /// <summary>
    /// PickSkill and PickItem exist only as submenu rows; RootCommand throws for them.
    /// </summary>
    private enum Btn { Attack, OpenSkills, OpenItems, Defend, Flee, PickSkill, PickItem }

    private enum Mode { Root, Skills, Items }

    /// <summary>
    /// This order is both the top-to-bottom draw order and each root button's index in _buttons.
    /// </summary>
    private static readonly Btn[] RootCommands = [
        Btn.Attack, Btn.OpenSkills, Btn.OpenItems, Btn.Defend, Btn.Flee];

    private readonly UiContext _ui;
    private BattleHudLayout _layout = new(17, 12, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight);

    // The interactive hit-boxes for the current model.
    private readonly List<(Rectangle Bounds, Btn Id, string Name, int Slot, bool Enabled)> _buttons = [];
    /// <summary>
    /// _hover indexes _buttons: root commands take 0 to 4, and visible submenu row r is
    /// RootCommands.Length + r.
    /// </summary>
    private int _hover = -1;
    private Mode _mode;
    /// <summary>
    /// Index in the model list of the top visible submenu row.
    /// </summary>
    private int _firstSubmenuRow;
    /// <summary>
    /// -1 means no actor seen yet; Update compares against it to detect a new turn.
    /// </summary>
    private int _lastActorSlot = -1;

    /// Number of root commands, for pixel-to-command mapping in the scene.
    internal static int RootCommandCount => RootCommands.Length;

    /// True when the pointer was over a command the last Update.
    public bool Hovering { get; private set; }

    public BattleCommandMenu(UiContext ui)
    {
        _ui = ui;
    }

    /// <summary>Back from a skill/item list to the root menu (ESC / right-click).</summary>
    public void CloseSubmenu() => ChangeMode(Mode.Root);

    /// <summary>Drill into the skill list.</summary>
    public void OpenSkills()
    {
        ChangeMode(Mode.Skills);
        _firstSubmenuRow = 0;
    }

    /// <summary>Drill into the item list.</summary>
    public void OpenItems()
    {
        ChangeMode(Mode.Items);
        _firstSubmenuRow = 0;
    }

    private void ChangeMode(Mode mode)
    {
        _mode = mode;
        // Clears the hover so the tooltip never reads a button of the previous mode.
        _hover = -1;
    }

    public bool ShowingSkills => _mode == Mode.Skills;
    public bool ShowingItems => _mode == Mode.Items;

    /// <summary>
    /// Poll one frame. Returns the player's chosen action on a click of an available
    /// control, switching to a submenu instead when a skill/item list opens.
    /// </summary>
    public BattleChoice? Update(PointerTracker pointer, BattleMenu model, BattleHudLayout layout)
    {
        _layout = layout;
        Hovering = false;
        // Hover is recomputed from scratch each frame; a pointer off every button leaves -1.
        _hover = -1;
        // Forgetting the actor means the next available turn always starts on the root stack, even
        // for the same actor.
        if (!model.Available)
        {
            _mode = Mode.Root;
            _lastActorSlot = -1;
            return null;
        }

        // A new actor turn opens back to the root stack (the submenu's cached offers
        // from the previous turn shouldn't survive it).
        var actorSlot = model.Actor?.Slot ?? -1;
        if (actorSlot != _lastActorSlot)
        {
            _lastActorSlot = actorSlot;
            _mode = Mode.Root;
            _firstSubmenuRow = 0;
        }

        // In Root mode this is the item count; it only feeds the clamp below, and opening either
        // list resets the row to 0.
        var count = _mode == Mode.Skills ? model.Skills.Count : model.Items.Count;
        // The wheel scrolls only while the pointer is over the submenu box; a positive delta moves
        // toward the top.
        if (_mode != Mode.Root && pointer.Inside
            && _layout.SubmenuBounds(count).Contains(pointer.X, pointer.Y))
            _firstSubmenuRow -= pointer.ScrollDelta;
        // Keeps a full page visible: 12 skills with capacity 8 allow first rows 0 to 4, and fewer
        // entries than capacity pin it to 0.
        _firstSubmenuRow = Math.Clamp(_firstSubmenuRow, 0, Math.Max(0, count - _layout.SubmenuCapacity));

        // Buttons are rebuilt after the clamp so the hit-boxes match the rows drawn this frame.
        BuildButtons(model);
        // The loop does not stop at the first hit: overlapping boxes leave the hover on the last
        // one, while a click fires on the first enabled one.
        for (var i = 0; i < _buttons.Count; i++)
        {
            if (!_buttons[i].Bounds.Contains(pointer.X, pointer.Y)) continue;
            // Hovering is reported only while the pointer is inside the window, though _hover
            // still follows the coordinates.
            Hovering = pointer.Inside;
            _hover = i;
            // Disabled buttons still take the hover but never fire.
            if (!pointer.Clicked || !_buttons[i].Enabled) continue;
            switch (_buttons[i].Id)
            {
                case Btn.Attack:
                    if (!model.CanAttack)
                        return null; // lost the local response race after the button was built
                    return new BattleChoice(BattleChoiceKind.Attack);
                case Btn.OpenSkills:
                    OpenSkills();
                    return null;
                case Btn.OpenItems:
                    OpenItems();
                    return null;
                case Btn.Defend:
                    return new BattleChoice(BattleChoiceKind.Defend);
                case Btn.Flee:
                    return new BattleChoice(BattleChoiceKind.Flee);
                case Btn.PickSkill:
                    if (!model.Skills.Any(s => s.Name == _buttons[i].Name && s.Enabled))
                        return null; // stale pick after a refresh
                    // Closing before returning means the next frame shows the root stack.
                    CloseSubmenu();
                    return new BattleChoice(BattleChoiceKind.Skill, _buttons[i].Name);
                case Btn.PickItem:
                    CloseSubmenu();
                    // Items are identified by bag slot, not list position, and carry no name.
                    return new BattleChoice(BattleChoiceKind.Item, "", _buttons[i].Slot);
            }
        }

        return null; // no (new) click this frame
    }

    /// <summary>Screen rect of root command `index` (top to bottom).</summary>
    private Rectangle RootRect(int index) => _layout.CommandRow(index);

    /// <summary>Screen rect of submenu row `index`.</summary>
    private Rectangle SubRect(int index, int count) => _layout.SubmenuRow(index, count);

    /// <summary>
    /// The current mode's interactive set: disabled root commands still contribute
    /// their hover bounds (they are greyed rather than hidden, so their labels stay
    /// readable) but never fire.
    /// </summary>
    private void BuildButtons(BattleMenu model)
    {
        _buttons.Clear();
        // Root buttons go in first and in RootCommands order; the hover and draw index arithmetic
        // relies on this.
        for (var i = 0; i < RootCommands.Length; i++)
        {
            var id = RootCommands[i];
            _buttons.Add((
                RootRect(i),
                id,
                "",
                0,
                RootCommand(id, model).Enabled));
        }

        // Only the visible page gets buttons: at most SubmenuCapacity rows starting at
        // _firstSubmenuRow.
        var row = 0;
        if (_mode == Mode.Skills)
            for (var i = _firstSubmenuRow; i < model.Skills.Count && row < _layout.SubmenuCapacity; i++)
            {
                var s = model.Skills[i];
                _buttons.Add((SubRect(row++, model.Skills.Count), Btn.PickSkill, s.Name, 0, s.Enabled));
            }
        else if (_mode == Mode.Items)
            for (var i = _firstSubmenuRow; i < model.Items.Count && row < _layout.SubmenuCapacity; i++)
            {
                var it = model.Items[i];
                // Item rows are always enabled.
                _buttons.Add((SubRect(row++, model.Items.Count), Btn.PickItem, "", it.Slot, true));
            }
    }

    /// Draw the current panel (root stack and any open submenu). Call on the HUD pass.
    public void Draw(SpriteBatch batch, BattleMenu model) => Draw(new SpriteBatchUiCanvas(_ui, batch), model);

    /// Draw the current panel (root stack and any open submenu) onto a UI canvas.
    public void Draw(IUiCanvas canvas, BattleMenu model)
    {
        if (!model.Available)
            return; // enemy turn: the command column reverts to the art

        // A single panel box behind the whole command block, plus a divider just
        // above it marking it as the battle menu.
        var panel = _layout.CommandArea;
        // Inflate grows the rectangle by 8 px on every side.
        panel.Inflate(8, 8);
        canvas.DrawNineSlice("ui.panel", panel, Color.White);
        // The divider is inset by the same 8 px, and its 3 px height ends at the top of the
        // command bounds.
        canvas.DrawNineSlice("ui.divider",
            new Rectangle(panel.X + 8, _layout.CommandBounds.Y - 3, panel.Width - 16, 3),
            Color.White);
        var captionX = _layout.CommandBounds.Left;
        if (model.Actor is { } a)
            canvas.TextShadowedClipped($"{a.Name}'s turn", captionX, _layout.TurnCaptionBounds.Y,
                UiTheme.GoldTint, 1f, _layout.TurnCaptionBounds);

        foreach (var id in RootCommands)
            RootButton(canvas, id, model);

        if (_mode == Mode.Skills)
            DrawSkillSub(canvas, model);
        else if (_mode == Mode.Items)
            DrawItemSub(canvas, model);

        DrawBindingHints(canvas, model);
    }

    /// Icon, label, key binding action and availability of a root command.
    private static (string Icon, string Label, string Action, bool Enabled) RootCommand(Btn id, BattleMenu model) => id switch
    {
        Btn.Attack => ("ui.icon.battle.attack", "Attack", "battle.attack", model.CanAttack),
        Btn.OpenSkills => ("ui.icon.battle.skill", "Skill >", "battle.skills", model.CanBrowseSkills),
        Btn.OpenItems => ("ui.icon.battle.item", "Item", "battle.items", model.CanItem),
        Btn.Defend => ("ui.icon.battle.defend", "Defend", "battle.defend", model.CanDefend),
        Btn.Flee => (model.LeaveIconKey, model.LeaveLabel, "battle.flee", model.CanFlee),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Not a root command."),
    };

    /// The move/back hint above the panel, then a tooltip with the hovered command's
    /// name, its key and, for an unaffordable skill, what is missing.
    private void DrawBindingHints(IUiCanvas canvas, BattleMenu model)
    {
        var moveKey = _ui.Settings.Keybinds.Label("battle.move");
        var moveHint = moveKey.Length == 0 ? "Move / ESC Back" : $"Move [{moveKey}] / ESC Back";
        canvas.Text(moveHint, _layout.CommandBounds.X, _layout.CommandArea.Y - IconSize,
            UiChrome.Muted);
        // _hover comes from the last Update, so it is bounds-checked against the current buttons.
        if (_hover < 0 || _hover >= _buttons.Count) return;
        var (bounds, id, _, _, _) = _buttons[_hover];
        var isPick = id is Btn.PickSkill or Btn.PickItem;
        // A pick row has no meaning on the root stack, so a hover left from a submenu shows no
        // tooltip.
        if (_mode == Mode.Root && isPick)
            return;

        string label;
        string binding;
        var note = "";
        if (!isPick)
        {
            var rootCommand = RootCommand(id, model);
            label = rootCommand.Label;
            binding = _ui.Settings.Keybinds.Label(rootCommand.Action);
        }
        else
        {
            // Maps the hover back to the model list: with 5 root commands, first row 3 and hover
            // 7, the entry is 3 + 7 - 5 = 5.
            var i = _firstSubmenuRow + _hover - RootCommands.Length;
            label = ShowingSkills ? model.Skills[i].Name : model.Items[i].Name;
            // Pick keys follow the position in the whole list, not the visible row, so entries
            // past BattlePickActions.Count show no key.
            binding = i < InputMap.BattlePickActions.Count
                ? _ui.Settings.Keybinds.Label(InputMap.BattlePickActions[i]) : "";
            if (ShowingSkills && model.Skills[i] is { Unaffordable: true } s)
                note = $"Not enough {s.ResourceKind} (need {s.CostLabel}, have {model.Actor?.CurSp}).";
        }

        var top = binding.Length == 0 ? label : $"{label}  [{binding}]";
        // 16 px covers the 8 px text inset on each side.
        var width = Math.Max(_ui.Font.Measure(top), _ui.Font.Measure(note)) + 16;
        // Sits 10 px right of the row but shifts left to end at x 1088: width 150 beside a row
        // ending at 1000 starts at 938. Height 24 fits one line, and 44 adds the note at +24.
        var hint = new Rectangle(Math.Min(bounds.Right + 10, FenvofenGame.LogicalWidth - width), bounds.Y,
            width, note.Length == 0 ? 24 : 44);
        canvas.DrawNineSlice("ui.tooltip", hint, Color.White);
        canvas.Text(top, hint.X + 8, hint.Y + 4, Color.White);
        if (note.Length > 0)
            canvas.Text(note, hint.X + 8, hint.Y + 24, Color.Red);
    }

    private void RootButton(IUiCanvas canvas, Btn id, BattleMenu model)
    {
        var (icon, label, _, enabled) = RootCommand(id, model);

        // The index in RootCommands equals the button's index in _buttons.
        var index = Array.IndexOf(RootCommands, id);
        var bounds = RootRect(index);
        // Disabled commands never get the hover skin or the gold label.
        var hover = _hover == index && enabled;
        var skin = !enabled ? "ui.button.disabled" : hover ? "ui.button.hover" : "ui.button.normal";
        canvas.DrawNineSlice(skin, bounds, Color.White);
        // Centres the icon vertically: a 32 px row gives a 6 px top offset.
        var iconBounds = new Rectangle(bounds.X + 6, bounds.Y + (bounds.Height - IconSize) / 2, IconSize, IconSize);
        canvas.DrawIcon(icon, iconBounds, enabled ? Color.White : Color.White * 0.35f);
        var labelColor = !enabled ? UiChrome.Muted : hover ? UiTheme.GoldTint : Color.White;
        canvas.Text(label, iconBounds.Right + 6, bounds.Y + 8, labelColor);
    }

    /// One skill row's face in the drilldown list: the skill's icon, its name and cost,
    /// and a lore subtitle. The cost label wins the row's fixed-width right edge; the
    /// name clips to the same column boundary there instead of fighting over pixels.
    private void DrawSkillSub(IUiCanvas canvas, BattleMenu model)
    {
        // An empty list still sizes the panel for one row to hold the notice.
        var rows = Math.Max(1, model.Skills.Count);
        var box = _layout.SubmenuBounds(rows);
        canvas.DrawNineSlice("ui.panel", box, Color.White);

        if (model.Skills.Count == 0)
        {
            canvas.Text("No skills.", box.X + 10, box.Y + 10, UiChrome.Muted);
            return;
        }

        var slot = 0;
        for (var i = _firstSubmenuRow; i < model.Skills.Count && slot < _layout.SubmenuCapacity; i++)
        {
            var s = model.Skills[i];
            var row = slot++;
            // For a non-empty list this matches the count BuildButtons used, so drawn rows line up
            // with the hit-boxes.
            var r = SubRect(row, rows);
            // row is the visible position, so the hover index is offset by the root buttons.
            var hover = _hover == RootCommands.Length + row && s.Enabled;
            canvas.DrawNineSlice(hover ? "ui.slot.highlight" : "ui.slot.filled", r, Color.White);
            var alpha = s.Enabled ? 1f : 0.35f;
            var iconBounds = new Rectangle(r.X + 4, r.Y + 4, 28, 28);
            // A tier selects DrawSkillIcon; without one, an empty emblem leaves the icon space
            // blank.
            if (s.Tier is { } tier)
                canvas.DrawSkillIcon(s.Emblem, tier, iconBounds);
            else if (s.Emblem.Length > 0)
                canvas.DrawIcon(s.Emblem, iconBounds, Color.White * alpha);
            // The cost label keeps its fixed width on the right; the name clips before reaching it.
            var cost = s.CostLabel;
            // The cost is right-aligned 6 px inside the row.
            var costX = r.Right - 6 - _ui.Font.Measure(cost);
            var nameX = iconBounds.Right + 8;
            // The name clip ends 6 px before the cost, or 6 px before the row edge when there is
            // no cost; Max(0) keeps the width from going negative when the cost leaves no room.
            var nameClip = new Rectangle(nameX, r.Y + 4,
                Math.Max(0, (cost.Length > 0 ? costX - 6 : r.Right - 6) - nameX), 16);
            canvas.TextClipped(s.Name, nameX, r.Y + 4,
                s.Enabled ? Color.White : UiChrome.Muted, nameClip);
            if (cost.Length > 0)
                canvas.Text(cost, costX, r.Y + 4,
                    s.Unaffordable ? Color.Red : UiChrome.Muted);
            // The subtitle (lore line) gets the whole row beneath the name.
            canvas.Text(s.Subtitle, iconBounds.Right + 8, r.Y + 18, UiChrome.Muted);
        }
    }

    /// One item row's face: the item's own bag icon frame, its name, and the count
    /// held with the restore descriptor underneath.
    private void DrawItemSub(IUiCanvas canvas, BattleMenu model)
    {
        // As with skills, an empty list sizes the panel for one row.
        var rows = Math.Max(1, model.Items.Count);
        var box = _layout.SubmenuBounds(rows);
        canvas.DrawNineSlice("ui.panel", box, Color.White);

        if (model.Items.Count == 0)
        {
            canvas.Text("No usable items.", box.X + 10, box.Y + 10, UiChrome.Muted);
            return;
        }

        var slot = 0;
        for (var i = _firstSubmenuRow; i < model.Items.Count && slot < _layout.SubmenuCapacity; i++)
        {
            var it = model.Items[i];
            var row = slot++;
            var r = SubRect(row, rows);
            // Item rows are always enabled, so the hover is not gated.
            var hover = _hover == RootCommands.Length + row;
            canvas.DrawNineSlice(hover ? "ui.slot.highlight" : "ui.slot.filled", r, Color.White);
            var iconBounds = new Rectangle(r.X + 4, r.Y + 4, 28, 28);
            canvas.DrawItemIcon(ItemSprites.Key(it.Catalog), ItemSprites.FrameTier(it.Catalog), iconBounds, Color.White);
            canvas.Text(it.Name, iconBounds.Right + 8, r.Y + 4, Color.White);
            // The count's fixed width stays on the right (never clipped); the restore
            // descriptor clips before reaching it.
            var count = $"x{it.Count}";
            // The count is right-aligned 8 px inside the row.
            var countX = r.Right - _ui.Font.Measure(count) - 8;
            // Only combined restores get a descriptor; otherwise the count sits alone on the
            // second line.
            if (it.Effect.IsCombinedRestore)
            {
                var restoreX = iconBounds.Right + 8;
                var restoreY = r.Y + 18;
                // The clip stops 4 px short of the count and reaches down to the row's bottom.
                canvas.TextClipped(ItemPresentation.CombinedRestoration(it.Effect),
                    restoreX, restoreY, UiChrome.Muted,
                    new Rectangle(restoreX, restoreY, Math.Max(0, countX - restoreX - 4), r.Bottom - restoreY));
            }
            canvas.Text(count, countX, r.Y + 18, UiChrome.Muted);
        }
    }
}
