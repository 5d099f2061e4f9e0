/*
 * Runs one battle on the client. Each Update pulls playback operations from the session's
 * BattleFlow, turns them into local animation state (walks, melee lunges, skill effects, floating
 * numbers) on an Arch ECS world mirrored from the flow's display state, and turns keyboard,
 * pointer and command-menu input into outgoing messages. Draw renders the arena inside a
 * transformed sprite batch: tile layers, grid, aura rings, targeting overlays, depth-keyed
 * sprites, canopy and effects. It then restarts the batch untransformed for the HUD panels and
 * dialogue. The two passes share _animTicks, which paces playback and gates input, and _armedCast,
 * _armedItem and _targetMode, which decide what an arena click submits.
 */
using Arch.Core;
using ObleFen.Game.Ui;
using ObleFen.Game.Assets;
using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BattleOp = ObleFen.Net.Session.BattleOp;

namespace ObleFen.Game.Scenes;

/// <summary>
/// The arena and all battle input.
/// </summary>
public sealed partial class BattleScene : IScene, IDisposable
{
    /// <summary>
    /// Pixel size of one grid cell; cells are 1-based in the flow, so cell (3, 2) covers pixels x
    /// 64..95, y 32..63 after the col-1, row-1 conversion used by FillTile and DrawTileOutline.
    /// </summary>
    private const int TileSize = 32;
    /// <summary>
    /// Indices into _tileLayers; BuildArenaOnce warms Base through Canopy as terrain and the wash
    /// layer as a separate overhead list.
    /// </summary>
    private const int BaseLayer = 0;
    private const int DetailLayer = 1;
    private const int CanopyLayer = 2;
    private const int WashLayer = 3;
    /// <summary>
    /// Opacity handed to DrawOverhead for every wash tile, drawn between the base and detail
    /// layers.
    /// </summary>
    private const float WashAlpha = 0.31f;
    private const string StandingSuffix = "-F1-";
    /// <summary>
    /// Length in ticks of one cell-to-cell walk, also reused as the upward pixel offset for
    /// floating numbers so they start above the unit.
    /// </summary>
    private const int WalkTicks = 24;
    /// <summary>
    /// Lifetime of a floating number; TickFloaters splits it into a rise and a settle.
    /// </summary>
    private const int FloaterTicks = 30;
    /// <summary>
    /// Extra ticks added after each started playback op, so even a zero-length op holds the next
    /// one back a little.
    /// </summary>
    private const int MinOpTicks = 3;
    private const int IdleTurnTicks = 30;

    private readonly NetSession _session;
    private readonly BattleFlow _flow;
    private readonly UiContext _ui;
    private readonly World _world;
    /// <summary>
    /// Matches every mirrored combatant entity; all three components are always set by
    /// SyncCombatants when it creates one.
    /// </summary>
    private readonly QueryDescription _combatants = new QueryDescription()
        .WithAll<Position, BattleCombatant, Facing>();
    private readonly QueryDescription _trailPieces = new QueryDescription()
        .WithAll<Position, DaggerTrailPiece>();
    private readonly QueryDescription _skillEffects = new QueryDescription()
        .WithAll<Position, SkillEffect>();
    private readonly SkillAnimationSystem _skillAnimations;
    private readonly BattleAnimationSystem _battleAnimations;
    private readonly DaggerTrailSystem _daggerTrails;
    /// <summary>
    /// Slot-to-entity map kept in step with the display state by SyncCombatants; the animators look
    /// entities up here by slot and do nothing when a slot is missing.
    /// </summary>
    private readonly Dictionary<int, Entity> _entities = new Dictionary<int, Entity>();
    /// <summary>
    /// Class keys whose 20 direction-and-frame sprites WarmCombatant has already requested, so each
    /// class warms once.
    /// </summary>
    private readonly HashSet<string> _warmed = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<Floater> _floaters = new List<Floater>();
    private readonly BattleCommandMenu _commandMenu;
    private readonly BattleTurnStrip _turnStrip;
    private readonly BattleHoverUi _hoverUi;
    private readonly ChatPanel _chat;
    private readonly DialogueBox _dialogue;
    private readonly Func<string, int, int> _measureLabel;
    private readonly Func<string, Rectangle?> _lookupSpriteBounds;
    private readonly Dictionary<int, BattleUnitLabelLayout> _unitLabelLayouts = new Dictionary<int, BattleUnitLabelLayout>();
    /// <summary>
    /// Hits from a cast whose skill animation could not start; Update shows one each time the
    /// playback gap reaches zero, before the next op is pulled.
    /// </summary>
    private readonly Queue<(ResolvedBattleEvent, ResolvedBattleHit)> _fallbackNumbers = new Queue<(ResolvedBattleEvent, ResolvedBattleHit)>();
    /// <summary>
    /// Field item sprite keys already warmed; _warmedFx below also holds a single marker entry for
    /// the whole skill catalog.
    /// </summary>
    private readonly HashSet<string> _warmedItems = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _warmedFx = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Starts at 17 by 12 and is rebuilt in Update whenever the flow's grid size differs from
    /// _layoutCols and _layoutRows.
    /// </summary>
    private BattleHudLayout _layout = new BattleHudLayout(17, 12, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight);
    private int _layoutCols = 17;
    private int _layoutRows = 12;
    /// <summary>
    /// Recomputed every Update by UpdateUnitLabels; DrawUnitNames asks it which slots get a name
    /// plate.
    /// </summary>
    private BattleUnitLabelVisibility _unitLabels;
    /// <summary>
    /// Null until the arena geometry arrives; BuildArenaOnce fills it once and Draw skips all tile
    /// layers while it is null.
    /// </summary>
    private List<IReadOnlyList<(string Sprite, int LocH, int LocV)>>? _tileLayers;
    /// <summary>
    /// Playback gap in ticks: Update only pulls a new op when it is zero and no scripted animation
    /// plays, and many input paths pass "_animTicks == 0" as the idle flag.
    /// </summary>
    private int _animTicks;
    private int _frame;
    /// <summary>
    /// Cache keys for _hoverPath: the movement object last seen and the 1-based hovered cell, so
    /// PathTo only runs when either changes.
    /// </summary>
    private BattleMovement? _moveRange;
    private (int Col, int Row) _previewCell;
    /// <summary>
    /// 0-based hovered cell, -1 when the pointer is off the arena, over the HUD, or input is
    /// blocked.
    /// </summary>
    private int _hoverCol = -1;
    private int _hoverRow = -1;
    private IReadOnlyList<(int Col, int Row)> _hoverPath = Array.Empty<(int, int)>();

    // The melee animator: lift toward the target and back.
    private const int LungeTicks = 36;
    /// <summary>
    /// Slot of the unit currently lunging, or -1; while set, SyncCombatants leaves that entity's
    /// position alone.
    /// </summary>
    private int _lungeSlot = -1;
    private int _lungeFromX;
    private int _lungeFromY;
    private int _lungePeakX;
    private int _lungePeakY;
    private int _lungeTick;
    /// <summary>
    /// Nominal length of the hit burst and the playback gap after a melee hit.
    /// </summary>
    private const int HitTicks = 48;
    private int _hitX;
    private int _hitY;
    private int _hitTick;
    /// <summary>
    /// Skill waiting for a target click; a null Targeting means the skill is submitted through Act
    /// without per-cell targeting rules.
    /// </summary>
    private Castable? _armedCast;
    /// <summary>
    /// A targeted cast handed to the flow as a pending action; if its reply comes back rejected,
    /// StartAnimation re-arms it.
    /// </summary>
    private Castable? _retryCast;
    /// <summary>
    /// Armed item as a 1-based inventory slot (Act reads InventoryNames at _armedItem - 1); zero
    /// means none.
    /// </summary>
    private int _armedItem;
    private TargetMode _targetMode = TargetMode.Move;

    private int Columns => _flow.State.Cols;
    private int Rows => _flow.State.Rows;
    public BattleHudLayout HudLayout => _layout;
    public BattleActionPreview? ActionPreview { get; private set; }

    /// <summary>
    /// Name plus optional targeting rules; Targeting.RequiresTarget false lets
    /// TrySubmitImmediateCast fire it at once.
    /// </summary>
    private readonly record struct Castable(string Name, SkillTargeting? Targeting);

    private enum TargetMode
    {
        Move,
        Attack,
    }

    /// <summary>
    /// Throws when the session has no battle, because every member reads _flow; without a supplied
    /// world it creates one.
    /// </summary>
    public BattleScene(NetSession session, UiContext ui, World? world = null)
    {
        _session = session;
        _flow = session.Battle ?? throw new InvalidOperationException("BattleScene needs an active battle.");
        _ui = ui;
        _world = world ?? World.Create(16_384, 100, 2, 64);
        _skillAnimations = new SkillAnimationSystem(_world);
        _battleAnimations = new BattleAnimationSystem(_world);
        _daggerTrails = new DaggerTrailSystem(_world);
        _commandMenu = new BattleCommandMenu(ui);
        _turnStrip = new BattleTurnStrip(ui);
        _hoverUi = new BattleHoverUi(ui);
        _chat = new ChatPanel(ui);
        _dialogue = new DialogueBox(ui);
        _measureLabel = ui.Font.Measure;
        // Yields null when there is no atlas or the key is unknown, which SpriteBounds receives as
        // its lookup.
        _lookupSpriteBounds = key => ui.Atlas is { } atlas && atlas.TryGetSpriteBounds(key, out Rectangle bounds) ? bounds : null;
    }

    /// <summary>
    /// Hands back a world scene once the session's battle is cleared; otherwise the scene stays
    /// current.
    /// </summary>
    public IScene? NextScene() => _session.Battle is null ? new WorldScene(_session, _ui) : this;

    /// <summary>
    /// Order matters: animators advance first, then at most one playback op starts, then
    /// SyncCombatants mirrors the state, so a walk or lunge begun this tick already holds its
    /// entity's position against the snap-back.
    /// </summary>
    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        _frame++;
        // Any messages the flow produces for an expired action timer are sent before this tick's
        // playback runs.
        _session.SendAll(_flow.PollActionTimeout());
        AdvanceWalks();
        AdvanceLunge();
        TickFloaters();
        _skillAnimations.Update(ShowSkillNumber);
        _daggerTrails.Update();
        _battleAnimations.Update();
        if (_hitTick > 0)
        {
            _hitTick--;
        }

        WarmFieldItems();
        // While a scripted animation plays, the gap, the fallback queue and playback all freeze;
        // otherwise one of the three advances per tick, in that priority.
        if (!_battleAnimations.IsPlaying)
        {
            if (_animTicks > 0)
            {
                _animTicks--;
            }
            else if (_fallbackNumbers.TryDequeue(out var queued))
            {
                ShowFallbackNumber(queued.Item1, queued.Item2);
                // Each fallback number is followed by a 3-tick gap, so a queue of four numbers
                // appears over about sixteen ticks.
                _animTicks += 3;
            }
            else
            {
                BattlePlaybackResult result = default;
                // Superseded ops are skipped in the same tick; the first real op starts and ends
                // the loop. Example: a Move sets the gap to 27, plus MinOpTicks gives 30 ticks
                // before the next op.
                while (_flow.TryAdvancePlayback(out result))
                {
                    if (result.Operation is BattleOp.Superseded)
                    {
                        continue;
                    }
                    StartAnimation(result);
                    _animTicks += MinOpTicks;
                    break;
                }
            }
        }

        // The HUD layout depends on grid size, which can change when a new arena loads.
        if (Columns != _layoutCols || Rows != _layoutRows)
        {
            _layout = new BattleHudLayout(Columns, Rows, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight);
            _layoutCols = Columns;
            _layoutRows = Rows;
        }

        BuildArenaOnce();
        SyncCombatants();
        _turnStrip.Update(pointer, _flow.DisplayState, _flow.UserName, _layout, _flow.PlaybackSlot);
        // A world dialogue owns the pointer and every key while open.
        bool dialogueBlocking = _dialogue.Update(_session.World, keys, pointer);
        // Typing is sampled before and after the chat update, so the key that starts or ends chat
        // entry this frame does not also reach battle commands.
        bool typing = _chat.Typing;
        if (!dialogueBlocking)
        {
            _session.SendAll(_chat.Update(keys, pointer, _flow.Chat, _layout.ChatBounds));
        }

        if (!dialogueBlocking && !typing && !_chat.Typing)
        {
            if (_ui.Settings.Keybinds.Pressed("global.debug", keys))
            {
                DebugState.Toggle();
            }
            HandleInput(keys, pointer);
            // Held walks and actions continue only when the flow says so; both get whether
            // playback is idle.
            _session.SendAll(_flow.ContinueWalk(_animTicks == 0));
            if (_flow.ContinueAction(_animTicks == 0) is { } click)
            {
                SubmitClick(click);
            }
        }
        else
        {
            // With input blocked the hover state is cleared, so no path preview or target card
            // lingers under a dialogue or while typing.
            _hoverCol = _hoverRow = -1;
            _hoverUi.Clear(_flow.DisplayState, _flow.UserName, _layout);
        }

        UpdateUnitLabels();
        _chat.Refresh(_flow.Chat);
        // Tells the flow whether a scripted animation is playing, then lets the session end the
        // battle once playback is drained.
        _flow.ScriptedAnimationPlaying = _battleAnimations.IsPlaying;
        _session.CompleteBattleIfDrained();
        var movement = _flow.Movement;
        // Converts the 0-based hover to the flow's 1-based cells; no hover (-1, -1) becomes (0,
        // 0).
        var hover = (_hoverCol + 1, _hoverRow + 1);
        if (!ReferenceEquals(movement, _moveRange) || hover != _previewCell)
        {
            _moveRange = movement;
            _previewCell = hover;
            _hoverPath = movement.PathTo(hover);
        }
        UpdateActionPreview(hover);
    }

    /// <summary>
    /// A preview is computed only with no armed item and either no armed cast or a cast with
    /// targeting rules; the skill's targeting, or null, is passed through.
    /// </summary>
    private void UpdateActionPreview((int Col, int Row) hover)
    {
        var targeting = _armedCast is { } cast ? cast.Targeting : null;
        ActionPreview = _armedItem <= 0 && (_armedCast is null || targeting is not null)
            ? _flow.PreviewAction(hover.Col, hover.Row, targeting)
            : null;
    }

    public void OnTextInput(char character)
    {
        if (!_dialogue.Open)
        {
            _chat.OnTextInput(character);
        }
    }

    /// <summary>
    /// Avatar names under the arena transform, for every unit whose label shows its name.
    /// </summary>
    public void DrawUnitNames(IUiCanvas canvas)
    {
        // Layouts come from UpdateUnitLabels, and the live combatant is read from the display
        // state so the plate shows current data.
        foreach (var (slot, layout) in _unitLabelLayouts)
        {
            if (!_unitLabels.ShowsName(slot))
            {
                continue;
            }
            if (_flow.DisplayState.At(slot) is { } combatant)
            {
                layout.DrawName(canvas, _ui.Font, combatant);
            }
        }
    }

    public void DrawDialogue(IUiCanvas canvas) => _dialogue.Draw(canvas);

    /// <summary>
    /// Each effect aura's tag on its source, drawn later than every sprite so a standing
    /// walker on the arena's lower rows cannot draw over it.
    /// </summary>
    private void DrawAuraBadges(IUiCanvas canvas)
    {
        for (int i = 0; i < _hoverUi.Auras.Count; i++)
        {
            var aura = _hoverUi.Auras[i];
            // Dead or unmirrored sources get no badge.
            if (_entities.TryGetValue(aura.Source.Slot, out var entity)
                && !_world.Get<BattleCombatant>(entity).Dead)
            {
                var position = _world.Get<Position>(entity);
                BattleAuraArt.SourceBadge(canvas, aura, new Point(position.X, position.Y),
                    aura.SourceBadgeIndex);
            }
        }
    }

    /// <summary>
    /// Ends the caller's batch and restarts it with the arena transform and point sampling; the end
    /// of Draw restarts it untransformed for the HUD, so the caller receives an open batch.
    /// </summary>
    public void Draw(SpriteBatch batch)
    {
        var atlas = _ui.Atlas;
        batch.End();
        batch.Begin(transformMatrix: _layout.ArenaTransform, samplerState: SamplerState.PointClamp);

        if (atlas is not null && _tileLayers is not null)
        {
            // Draw order: base → wash → detail → [sprites] → canopy.
            foreach (var (sprite, locH, locV) in _tileLayers[BaseLayer])
            {
                atlas.DrawTile(batch, sprite, locH, locV, Color.White);
            }

            foreach (var (washSprite, washH, washV) in _tileLayers[WashLayer])
            {
                atlas.DrawOverhead(batch, washSprite, washH, washV, WashAlpha);
            }

            foreach (var (sprite, locH, locV) in _tileLayers[DetailLayer])
            {
                atlas.DrawTile(batch, sprite, locH, locV, Color.White);
            }
        }

        DrawBattleGrid(batch);

        var worldCanvas = new SpriteBatchWorldCanvas(_ui, batch);
        var uiCanvas = new SpriteBatchUiCanvas(_ui, batch);
        // Counts only auras that cover at least one slot, passed to GroundRing as each ring's
        // index.
        int ground = 0;
        foreach (var aura in _hoverUi.Auras)
        {
            if (aura.CoveredSlots.Count == 0)
            {
                continue;
            }
            foreach (int slot in aura.CoveredSlots)
            {
                if (_entities.TryGetValue(slot, out var coveredEntity))
                {
                    var position = _world.Get<Position>(coveredEntity);
                    BattleAuraArena.GroundRing(worldCanvas, new Point(position.X, position.Y), aura.Tint, ground);
                }
            }
            ground++;
        }
        foreach (var (aura, range) in _hoverUi.AuraRanges)
        {
            BattleAuraArena.RangeOutline(worldCanvas, range, aura.Tint);
        }

        var targeting = Targeting;
        // Overlays appear only for a living active unit, when a local action is awaited, or when
        // the move range may show while an action can still be chosen.
        if (_flow.State.Active is { } caster && !caster.Dead
            && (_flow.AwaitingLocalAction || targeting.ShowMoveRange && _flow.CanChooseLocalAction))
        {
            DrawTargeting(batch, caster, targeting);
        }

        // Yellow for your own unit on your turn, salmon for any mob.
        if (_flow.DisplayState.At(_flow.PlaybackSlot) is { } active
            && !active.Dead && (active.IsMob
                || (_flow.AwaitingLocalAction && active.Owner == _flow.UserName))
            && _entities.TryGetValue(active.Slot, out var activeEntity))
        {
            var position = _world.Get<Position>(activeEntity);
            // Under the soles: the glow that marks whose turn is playing.
            int ax = position.X, ay = position.Y + TileSize - 8;
            var color = active.IsMob
                ? Color.Salmon
                : new Color(255, 216, 96);
            // Three nested ovals, widest and faintest first, stack into a soft glow.
            DrawGlowOval(batch, ax, ay, 17, 8, color * 0.22f);
            DrawGlowOval(batch, ax, ay, 12, 6, color * 0.30f);
            DrawGlowOval(batch, ax, ay, 7, 4, color * 0.42f);
        }

        _world.Query(in _trailPieces, (ref Position position, ref DaggerTrailPiece piece) =>
        {
            string family = piece.Fading ? "SkThrownDaggerTrailFade" : "SkThrownDaggerTrail";
            // Each trail frame lasts 9 ticks: ticks 0..8 draw frame 1, 9..17 frame 2.
            atlas?.DrawAnchored(batch, $"{family}-{piece.Shape}-{piece.Tick / 9 + 1}", position.X, position.Y);
        });

        // Depth-keyed draw actions handed to BattleArenaDrawPass; ground items and combatants each
        // enter with their Y.
        var drawables = new List<(int Y, Action Draw)>();
        foreach (var item in _flow.State.FieldItems)
        {
            string name = item.SpriteKey;
            int x = item.LocH, y = item.LocV;
            // Captures locals so each action draws the item as it was when collected.
            drawables.Add((y, () => GroundItemRenderSystem.Draw(
                new SpriteBatchWorldCanvas(_ui, batch), name, x, y)));
        }

        _world.Query(in _combatants, (Entity entity, ref Position pos, ref BattleCombatant c, ref Facing facing) =>
        {
            if (c.Dead)
            {
                return;
            }
            var pose = CombatantPose(entity, c.Slot);
            int frame = pose.Frame;
            string? bodyFrame = pose.BodyFrame;
            int footOffset = pose.FootOffset;
            // Ref parameters cannot be captured by a lambda, so the components are copied into
            // locals before the deferred draw.
            var position = pos;
            var combatant = c;
            char dir = facing.Dir;
            drawables.Add((position.Y, () =>
            {
                BattleRenderSystem.Draw(worldCanvas, position, combatant, dir, frame, bodyFrame, footOffset);
                if (_flow.DisplayState.At(combatant.Slot) is { } live)
                {
                    new BattleUnitLabelLayout(position.X, position.Y).DrawHp(uiCanvas, live);
                }
            }));
        });

        // The first callback draws canopy, skill effects, hit burst, scripted animations,
        // floaters, debug text and names; the second draws aura badges.
        BattleArenaDrawPass.Draw(drawables, () =>
        {
            if (atlas is not null && _tileLayers is not null)
            {
                foreach (var (sprite, locH, locV) in _tileLayers[CanopyLayer])
                {
                    atlas.DrawTile(batch, sprite, locH, locV, Color.White);
                }
            }
            _world.Query(in _skillEffects, (ref Position position, ref SkillEffect effect) =>
            {
                if (effect.Tick >= 0)
                {
                    // Effects with a negative tick are not drawn yet; otherwise the frame number
                    // steps every FrameTicks ticks starting at 1.
                    atlas?.DrawAnchored(batch, $"{effect.Prefix}-{effect.Tick / SkillAnimationSystem.FrameTicks + 1}", position.X, position.Y);
                }
            });
            if (_hitTick > 0)
            {
                // k runs from 0 toward 1 as _hitTick falls; at 48 the square is 36 wide and nearly
                // opaque, at 24 it is 24 wide at alpha 0.45, near zero about 12 wide and almost
                // clear.
                float k = (HitTicks - _hitTick) / (float)HitTicks;
                int burstRadius = (int)(18f - 12f * k);
                _ui.Border(batch, new Rectangle(
                    _hitX - burstRadius, _hitY - burstRadius, burstRadius * 2, burstRadius * 2),
                    new Color(221, 0, 0) * (0.9f * (1f - k)));
            }
            // After sprites, still inside the transformed arena: attached to the body, not floating free.
            _battleAnimations.Draw(worldCanvas);
            foreach (var floater in _floaters)
            {
                _ui.TextCentered(batch, floater.Text, floater.X, floater.Y, floater.Color);
            }
            if (DebugState.Enabled)
            {
                DrawDebug(batch);
            }
            DrawUnitNames(uiCanvas);
        }, () => DrawAuraBadges(uiCanvas));

        // HUD elements are laid out in screen space, so the batch restarts without the arena
        // transform.
        batch.End();
        batch.Begin(samplerState: SamplerState.PointClamp);
        _turnStrip.Draw(batch);
        _hoverUi.Draw(batch, _flow.DisplayState, _layout, _flow.PlaybackSlot);
        // Watchers get no command menu; HandleInput also skips menu input for them.
        if (!_flow.IsWatcher)
        {
            _commandMenu.Draw(batch, BuildMenu());
        }
        _chat.Draw(batch, _flow.Chat, _layout.ChatBounds);
        // Last of all: the world dialogue draws over the battle HUD.
        DrawDialogue(new SpriteBatchUiCanvas(_ui, batch));
    }

    private void DrawDebug(SpriteBatch batch)
    {
        int y = 2;
        // One line per combatant, 10 pixels apart, coloured by mob or not.
        foreach (var combatant in _flow.DisplayState.Combatants)
        {
            var (col, row) = BattleState.CellOf(combatant.X, combatant.Y);
            var color = combatant.IsMob ? Color.Salmon : Color.Aquamarine;
            _ui.Text(batch, $"s{combatant.Slot} {combatant.Name}[{combatant.Owner}] @{col},{row} hp{combatant.CurHp}/{combatant.MaxHp}{(combatant.Dead ? " DEAD" : "")}", 4, y, color);
            y += 10;
        }
        foreach (var item in _flow.State.FieldItems)
        {
            _ui.Text(batch, $"item {item.Name} @{item.LocH},{item.LocV}", 300, 2, Color.Gold);
        }
    }

    /// <summary>
    /// Destroys the ECS world and every entity it holds.
    /// </summary>
    public void Dispose() => World.Destroy(_world);

    private void StartAnimation(BattlePlaybackResult result)
    {
        switch (result.Operation)
        {
            // Only the animators are cleared; SyncCombatants re-mirrors combatants from the new
            // state in the same Update.
            case BattleOp.Load load:
                // A new arena clears every visual protocol's presentation state.
                _battleAnimations.Clear();
                _daggerTrails.Clear();
                break;
            case BattleOp.Trails trails:
                // Trail frames are warmed right after the snapshot is applied, so the first draw
                // can find them.
                _daggerTrails.Apply(trails.Snapshot);
                _ui.Atlas?.Warm(_daggerTrails.AssetKeys(), Array.Empty<string>());
                break;
            case BattleOp.Animation animation:
                _ui.Atlas?.Warm(new[] { animation.Cue.Sprite, animation.Cue.Impact }, Array.Empty<string>());
                _battleAnimations.Start(animation.Cue);
                break;
            case BattleOp.Pause pause:
                // A pause replaces the gap with its converted length; Update then adds MinOpTicks.
                _animTicks = BattlePlaybackTiming.MillisecondsToTicks(pause.Milliseconds);
                break;
            case BattleOp.Act:
                _animTicks = 30;
                break;
            case BattleOp.Move move:
                // A move for a slot not yet mirrored is skipped without any gap beyond MinOpTicks.
                if (!_entities.TryGetValue(move.Slot, out var walker))
                {
                    break;
                }
                var origin = _world.Get<Position>(walker);
                // The op may supply a visual start point, used instead of the entity's current
                // position.
                if (move.AnimationOrigin is { } visualOrigin)
                {
                    origin = new Position(visualOrigin.X, visualOrigin.Y);
                }
                _world.Set(walker, new Facing(move.Dir));
                // Walk is added only when missing, then overwritten from tick 0, so a new move
                // restarts any walk in progress.
                if (!_world.Has<Walk>(walker))
                {
                    _world.Add<Walk>(walker);
                }
                _world.Set(walker, new Walk(origin.X, origin.Y, move.LocH, move.LocV, 0));
                // 27 plus MinOpTicks makes 30 ticks: the 24-tick walk plus 6 ticks of rest.
                _animTicks = 27;
                break;
            case BattleOp.Dmg:
                // The first target drives the lunge, number and burst.
                StartAttack(result.Resolved, result.Resolved.Targets[0]);
                break;
            case BattleOp.FloatNumber:
                var floatedHit = result.Resolved.Targets[0];
                _floaters.Add(new Floater(
                    floatedHit.Amount,
                    At(floatedHit.Slot, out int x, out int y) ? x : 0,
                    y - WalkTicks,
                    FloaterTicks,
                    BattleNumberColor.For(floatedHit.Code, floatedHit.DamageType)));
                break;
            case BattleOp.Mgc:
                var cast = result.Resolved;
                if (_entities.TryGetValue(cast.ActorSlot, out var caster))
                {
                    var live = _flow.DisplayState.At(cast.ActorSlot);
                    if (live is not null)
                    {
                        // The caster turns to its current display-state direction before the skill
                        // animation starts.
                        _world.Set(caster, new Facing(live.Dir));
                    }
                }
                if (_skillAnimations.TryStart(cast, _entities))
                {
                    // The whole skill catalog is warmed the first time any skill animation starts,
                    // tracked by a marker entry in _warmedFx.
                    if (_ui.Atlas is { } catalogAtlas && _warmedFx.Add("beta-skills"))
                    {
                        catalogAtlas.Warm(SkillAnimationCatalog.AllFrameKeys(), Array.Empty<string>());
                    }
                    // Playback waits for the remaining skill animation instead of a fixed gap.
                    _animTicks = _skillAnimations.RemainingTicks;
                }
                else
                {
                    // Without an animation the numbers go to the fallback queue and show one by
                    // one once the gap is zero.
                    foreach (var hit in cast.UnanimatedNumbers)
                    {
                        _fallbackNumbers.Enqueue((cast, hit));
                    }
                }
                break;
            case BattleOp.ActionReply:
            case BattleOp.Nxt:
                // A rejected reply that keeps the action choice and has no pending action restores
                // the last targeted cast, so the player can pick another cell.
                if (result.CompletesLocalAction && result.PreservesActionChoice
                    && !_flow.HasPendingAction && _retryCast is { } retry
                    && (result.Operation as BattleOp.ActionReply)?.Reply is { Status: "rejected" })
                {
                    _armedCast = retry;
                    _retryCast = null;
                }
                // A completed choice that is not preserved resets every armed state and returns to
                // move mode.
                if (result.CompletesLocalAction && !result.PreservesActionChoice)
                {
                    _retryCast = null;
                    _armedCast = null;
                    _armedItem = 0;
                    _targetMode = TargetMode.Move;
                }
                break;
        }
    }

    /// <summary>
    /// Starts a melee lunge toward the hit, its number and the hit burst; the lunge only runs when
    /// the actor is mirrored.
    /// </summary>
    private void StartAttack(ResolvedBattleEvent resolved, ResolvedBattleHit hit)
    {
        var cue = BattleAttackCue.For(hit);
        int centreX = cue.X;
        int centreY = cue.Y;
        if (resolved.Actor is { } actor && _entities.TryGetValue(actor.Slot, out var entity))
        {
            var position = _world.Get<Position>(entity);
            _lungeSlot = actor.Slot;
            _lungeFromX = position.X;
            _lungeFromY = position.Y;
            // The peak is 2/5 of the way to the target: from (100, 200) toward (150, 200) it is
            // (120, 200).
            _lungePeakX = position.X + (centreX - position.X) * 2 / 5;
            _lungePeakY = position.Y + (centreY - position.Y) * 2 / 5;
            _lungeTick = 0;
            // Faces the display-state direction, falling back to the direction carried by the
            // event.
            _world.Set(entity, new Facing(_flow.DisplayState.At(actor.Slot)?.Dir ?? actor.Dir));
        }
        _floaters.Add(new Floater(cue.Text, centreX, centreY - WalkTicks, FloaterTicks,
            BattleNumberColor.For(hit.Code, hit.DamageType)));
        _hitX = centreX;
        _hitY = centreY - 4;
        // The burst length comes from the cue, based on HitTicks, while the playback gap is always
        // the full 48 ticks.
        _hitTick = cue.ReactionTicks(HitTicks);
        _animTicks = HitTicks;
    }

    private void ShowFallbackNumber(ResolvedBattleEvent resolved, ResolvedBattleHit hit)
    {
        // Hits flagged for an attack animation replay the full lunge; others just float their
        // number at the target.
        if (hit.AnimateAttack)
        {
            StartAttack(resolved, hit);
            return;
        }
        At(hit.Slot, out int x, out int y);
        ShowSkillNumber(hit, new Position(x, y));
    }

    /// <summary>
    /// Also the callback SkillAnimationSystem.Update uses for numbers it reaches during an
    /// animation.
    /// </summary>
    private void ShowSkillNumber(ResolvedBattleHit hit, Position position)
    {
        var color = BattleNumberColor.For(hit.Code, hit.DamageType);
        _floaters.Add(new Floater(hit.Amount, position.X, position.Y - WalkTicks, FloaterTicks, color));
    }

    /// <summary>Combatant whose card the content panel currently declares.</summary>
    public BattleTargetInfoModel? HoverTarget => _hoverUi.Target;

    public IReadOnlyList<string>? EffectTooltip => _hoverUi.EffectTooltip;

    /// <summary>What the pointer intention means right now (see <see cref="BattleTargeting"/>).</summary>
    public BattleTargeting Targeting => new(
        _targetMode == TargetMode.Move,
        _armedCast is not null || _armedItem > 0,
        _flow.AlreadyActed);

    /// <summary>The skill, attack or move range, then the previewed action path.</summary>
    private void DrawTargeting(SpriteBatch batch, Combatant caster, BattleTargeting targeting)
    {
        if (targeting.ShowSkillRange)
        {
            DrawSkillRange(batch, caster);
        }
        else if (targeting.ShowAttackRange)
        {
            DrawAttackRange(batch, caster);
        }
        else if (targeting.ShowMoveRange)
        {
            if (_moveRange is { } movement)
            {
                // Reachable cells get a faint fill; the hovered path on top gets a stronger one.
                foreach (var reach in movement.Reachable)
                {
                    FillTile(batch, reach.X - 1, reach.Y - 1, Color.White * 0.08f);
                    DrawTileOutline(batch, reach.X - 1, reach.Y - 1, Color.White * 0.35f);
                }
                foreach (var step in _hoverPath)
                {
                    FillTile(batch, step.Col - 1, step.Row - 1, Color.White * 0.28f);
                    DrawTileOutline(batch, step.Col - 1, step.Row - 1, Color.White * 0.9f);
                }
            }
        }

        if (ActionPreview is { } preview)
        {
            foreach (var step in preview.Path)
            {
                FillTile(batch, step.Col - 1, step.Row - 1, Color.SkyBlue * 0.28f);
                DrawTileOutline(batch, step.Col - 1, step.Row - 1, Color.SkyBlue * 0.9f);
            }
            // The cell the previewed action is taken from gets a gold outline.
            var from = preview.ActFrom;
            DrawTileOutline(batch, from.Col - 1, from.Row - 1, Color.Gold);
        }
    }

    /// <summary>Marks every cell in attack range; cells holding a foe are filled.</summary>
    private void DrawAttackRange(SpriteBatch batch, Combatant caster)
    {
        for (int row = 1; row <= Rows; row++)
        {
            for (int col = 1; col <= Columns; col++)
            {
                if (_flow.InAttackRange(col, row))
                {
                    MarkRangeCell(batch, col, row, Color.OrangeRed, foeOnly: true);
                }
            }
        }
    }

    /// <summary>
    /// Cells outside 1..Columns and 1..Rows are ignored. With foeOnly the user name is passed as
    /// LivingAt's filter, otherwise null; an occupied cell is filled, an empty one only faintly
    /// outlined.
    /// </summary>
    private void MarkRangeCell(SpriteBatch batch, int col, int row, Color color, bool foeOnly)
    {
        if (col < 1 || col > Columns || row < 1 || row > Rows)
        {
            return;
        }
        if (_flow.State.LivingAt(col, row, foeOnly ? _flow.UserName : null) is not null)
        {
            FillTile(batch, col - 1, row - 1, color * 0.20f);
            DrawTileOutline(batch, col - 1, row - 1, color * 0.9f);
        }
        else
        {
            DrawTileOutline(batch, col - 1, row - 1, color * 0.35f);
        }
    }

    private void DrawSkillRange(SpriteBatch batch, Combatant caster)
    {
        // A targeted cast draws its full range faintly, then the valid cells filled and brightly
        // outlined.
        if (_armedCast?.Targeting is { } targeting)
        {
            foreach (var cell in BattleSkillTargeting.RangeCells(_flow.State, caster, targeting))
            {
                DrawTileOutline(batch, cell.Col - 1, cell.Row - 1, Color.White * 0.20f);
            }
            foreach (var cell in BattleSkillTargeting.ValidCells(_flow.State, caster, targeting))
            {
                FillTile(batch, cell.Col - 1, cell.Row - 1, Color.White * 0.20f);
                DrawTileOutline(batch, cell.Col - 1, cell.Row - 1, Color.White * 0.9f);
            }
            return;
        }

        var (col, row) = BattleState.CellOf(caster.X, caster.Y);
        // With no targeting rules the fallback is the caster's cell and its four neighbours;
        // off-grid neighbours are dropped by MarkRangeCell.
        foreach (var (c, r) in new (int Col, int Row)[] { (col, row), (col - 1, row), (col + 1, row), (col, row - 1), (col, row + 1) })
        {
            MarkRangeCell(batch, c, r, Color.White, foeOnly: false);
        }
    }

    /// <summary>
    /// Takes 0-based cells; callers subtract one from the flow's 1-based coordinates.
    /// </summary>
    private void FillTile(SpriteBatch batch, int col, int row, Color color) =>
        _ui.FillWorldRect(batch, new Rectangle(col * TileSize, row * TileSize, TileSize, TileSize), color);

    private void DrawTileOutline(SpriteBatch batch, int col, int row, Color color)
    {
        // Four 2-pixel strips along the inner edges of the cell, so neighbouring outlines do not
        // overlap.
        int x = col * TileSize, y = row * TileSize;
        _ui.FillWorldRect(batch, new Rectangle(x, y, TileSize, 2), color);
        _ui.FillWorldRect(batch, new Rectangle(x, y + TileSize - 2, TileSize, 2), color);
        _ui.FillWorldRect(batch, new Rectangle(x, y, 2, TileSize), color);
        _ui.FillWorldRect(batch, new Rectangle(x + TileSize - 2, y, 2, TileSize), color);
    }

    /// <summary>
    /// Reads the display-state position of a slot; false and 0, 0 when the slot is not there.
    /// </summary>
    private bool At(int slot, out int x, out int y)
    {
        if (_flow.DisplayState.At(slot) is { } combatant)
        {
            x = combatant.X;
            y = combatant.Y;
            return true;
        }
        x = y = 0;
        return false;
    }

    /// <summary>Out to the peak and back, advanced in this same Update each tick.</summary>
    private void AdvanceLunge()
    {
        // A lunge whose entity has vanished is dropped at once.
        if (_lungeSlot < 0 || !_entities.TryGetValue(_lungeSlot, out var entity))
        {
            _lungeSlot = -1;
            return;
        }
        _lungeTick++;
        int half = LungeTicks / 2;
        // A triangle over 36 ticks: tick 9 gives phase 9 of 18, halfway to the peak; tick 18 is at
        // the peak; tick 27 is halfway back.
        int phase = _lungeTick <= half ? _lungeTick : LungeTicks - _lungeTick;
        _world.Set(entity, new Position(_lungeFromX + (_lungePeakX - _lungeFromX) * phase / half,
            _lungeFromY + (_lungePeakY - _lungeFromY) * phase / half));
        // The last tick snaps to the exact start, undoing any integer rounding, and frees the slot
        // for SyncCombatants.
        if (_lungeTick >= LungeTicks)
        {
            _world.Set(entity, new Position(_lungeFromX, _lungeFromY));
            _lungeSlot = -1;
        }
    }

    /// <summary>Filled flat ellipse, one pixel row at a time.</summary>
    private void DrawGlowOval(SpriteBatch batch, int cx, int cy, int rx, int ry, Color color)
    {
        for (int y = -ry; y <= ry; y++)
        {
            // Each pixel row's half-width is rx * sqrt(1 - y^2 / ry^2); for rx 17, ry 8 the middle
            // row is 34 pixels and rows at y = ±8 are skipped.
            float row = 1 - (float)(y * y) / (ry * ry);
            if (row <= 0)
            {
                continue;
            }
            int w = (int)(rx * MathF.Sqrt(row));
            _ui.FillWorldRect(batch, new Rectangle(cx - w, cy + y, w * 2, 1), color);
        }
    }

    /// <summary>Moves every walker along its straight line and drops the walk once it arrives.</summary>
    private void AdvanceWalks()
    {
        // Positions are interpolated in place by ref, and finished walkers are collected, with
        // Walk removed only after the query, so components do not change during iteration.
        var walking = new QueryDescription().WithAll<Position, Walk>();
        var done = new List<Entity>();
        _world.Query(in walking, (Entity entity, ref Position position, ref Walk walk) =>
        {
            walk.Tick++;
            int step = Math.Min(walk.Tick, WalkTicks);
            // Integer interpolation: from x 64 to 96 at tick 12 gives 64 + 32 * 12 / 24 = 80.
            position.X = walk.FromX + (walk.ToX - walk.FromX) * step / WalkTicks;
            position.Y = walk.FromY + (walk.ToY - walk.FromY) * step / WalkTicks;
            if (walk.Tick >= WalkTicks)
            {
                done.Add(entity);
            }
        });
        foreach (var entity in done)
        {
            _world.Remove<Walk>(entity);
        }
    }

    private void WarmFieldItems()
    {
        if (_ui.Atlas is not { } atlas)
        {
            return;
        }
        foreach (var item in _flow.State.FieldItems)
        {
            string key = item.SpriteKey;
            if (_warmedItems.Add(key))
            {
                // Each new item key warms both the key and its "-1" variant, once.
                atlas.Warm(new[] { key, key + "-1" }, Array.Empty<string>());
            }
        }
    }

    private void WarmSprite(string key)
    {
        if (key.Length > 0 && _ui.Atlas is { } atlas && _warmedFx.Add(key))
        {
            atlas.Warm(new[] { key }, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Walk cycle read four ticks per entry: ticks 0-3 show frame 2, 4-7 frame 1, 8-11 frame 4,
    /// 12-15 frame 1, then repeat.
    /// </summary>
    private static readonly int[] WalkFrames = { 2, 1, 4, 1 };

    /// <summary>
    /// A lunging unit uses frame 7, a walking one the walk cycle, any other frame 1; foot offset is
    /// read from SkillBodyAnimation only when a skill body frame exists.
    /// </summary>
    private (int Frame, string? BodyFrame, int FootOffset) CombatantPose(Entity entity, int slot)
    {
        int frame = slot == _lungeSlot ? 7 : _world.Has<Walk>(entity)
            ? WalkFrames[(_world.Get<Walk>(entity).Tick / 4) % WalkFrames.Length]
            : 1;
        string? bodyFrame = _skillAnimations.BodyFrame(entity);
        int footOffset = bodyFrame is null ? 0 : _world.Get<SkillBodyAnimation>(entity).FootOffset;
        return (frame, bodyFrame, footOffset);
    }

    /// <summary>
    /// Plates follow the drawn sprites. The unit whose turn plays is always named, the hovered one
    /// is named by the target card, and the player's own units claim room before the rest.
    /// </summary>
    private void UpdateUnitLabels()
    {
        // Layouts are rebuilt from scratch each tick, so a unit that left the map loses its plate.
        _unitLabelLayouts.Clear();
        foreach (var (slot, entity) in _entities)
            _unitLabelLayouts[slot] = UnitLabelLayout(entity);
        var state = _flow.DisplayState;
        var own = state.Combatants.Where(c => c.Owner == _flow.UserName).Select(c => c.Slot).ToArray();
        // Slot 0 is passed as the hovered slot when no target card is shown.
        _unitLabels = BattleUnitLabelVisibility.Calculate(state, 1, _measureLabel,
            [_flow.PlaybackSlot], [_hoverUi.Target?.Target.Slot ?? 0], own);
    }

    /// <summary>Label layout from the bounds of the combatant's drawn sprite.</summary>
    private BattleUnitLabelLayout UnitLabelLayout(Entity entity)
    {
        var position = _world.Get<Position>(entity);
        var combatant = _world.Get<BattleCombatant>(entity);
        char dir = _world.Get<Facing>(entity).Dir;
        var pose = CombatantPose(entity, combatant.Slot);
        int frame = pose.Frame;
        string? bodyFrame = pose.BodyFrame;
        int footOffset = pose.FootOffset;
        var bounds = BattleRenderSystem.SpriteBounds(
            position,
            combatant,
            dir,
            frame,
            _lookupSpriteBounds,
            bodyFrame,
            footOffset);
        // The bounds come from the same pose Draw uses, so plates line up with the sprite in its
        // current frame.
        return new BattleUnitLabelLayout(position.X, position.Y, bounds);
    }

    private void BuildArenaOnce()
    {
        if (_tileLayers is not null)
        {
            return;
        }

        // Not arrived yet: keep retrying until it lands (then this never fires again).
        if (_flow.ArenaGeometry is not { } geometry)
        {
            return;
        }

        // From here _tileLayers is non-null, which ends all later calls at the first check.
        _tileLayers = TileLayers.Build(geometry.Layers);

        if (_ui.Atlas is { } atlas)
        {
            // Tiles repeat across many grid cells; deduplicate before warming.
            var terrain = new HashSet<string>(StringComparer.Ordinal);
            for (int i = BaseLayer; i <= CanopyLayer; i++)
            {
                foreach (var (sprite, _, _) in _tileLayers[i])
                {
                    terrain.Add(sprite);
                }
            }
            // Terrain keys from base, detail and canopy go as the first set; wash sprites go as a
            // separate list.
            atlas.Warm(
                terrain,
                _tileLayers[WashLayer].Select(tile => tile.Sprite).ToList());
        }
    }

    /// <summary>
    /// Mirrors the revealed combatant subset. Animation and walks are owned locally.
    /// </summary>
    private void SyncCombatants()
    {
        var seen = new HashSet<int>();
        foreach (var combatant in _flow.DisplayState.Combatants)
        {
            seen.Add(combatant.Slot);
            // The Exposed flag is derived from the slot's active effects by name on every tick.
            bool exposed = _flow.DisplayState.EffectsAt(combatant.Slot)
                .Any(effect => effect.Name == "Exposed");
            var descriptor = new BattleCombatant(
                combatant.Slot,
                combatant.Class,
                combatant.Name,
                combatant.IsMob,
                combatant.Dead,
                combatant.Size,
                combatant.IsGameControlledAlly,
                exposed);
            if (!_entities.TryGetValue(combatant.Slot, out var entity))
            {
                entity = _world.Create(new Position(combatant.X, combatant.Y), descriptor, new Facing(combatant.Dir));
                _entities[combatant.Slot] = entity;
                WarmCombatant(combatant.Class);
            }
            else
            {
                _world.Set(entity, descriptor);
                // The server position and facing overwrite the entity only when no walk, skill
                // body animation or lunge is running, so local animation is not snapped back
                // mid-motion.
                if (!_world.Has<Walk>(entity) && !_world.Has<SkillBodyAnimation>(entity) && combatant.Slot != _lungeSlot)
                {
                    _world.Set(entity, new Position(combatant.X, combatant.Y));
                    _world.Set(entity, new Facing(combatant.Dir));
                }
            }
        }

        // Entities whose slot no longer appears in the display state are destroyed and unmapped.
        foreach (var (slot, entity) in _entities)
        {
            if (!seen.Contains(slot))
            {
                _world.Destroy(entity);
                _entities.Remove(slot);
            }
        }
    }

    private void WarmCombatant(string key)
    {
        // Empty keys, a missing atlas and already-warmed classes return early; the Add both tests
        // and records the key.
        if (key.Length == 0 || _ui.Atlas is null || !_warmed.Add(key))
        {
            return;
        }

        var paths = new HashSet<string>(StringComparer.Ordinal);
        const string directions = "NSEW";
        // 4 directions times 5 frames give 20 keys per class, such as "{key}-F2-N"; frames 1, 2, 4
        // and 7 are those CombatantPose picks.
        foreach (char dir in directions)
        {
            foreach (var frame in new[] { 1, 2, 3, 4, 7 })
            {
                paths.Add($"{key}-F{frame}-{dir}");
            }
        }
        _ui.Atlas.Warm(paths, Array.Empty<string>());
    }

    /// <summary>One-pixel lines on the cell boundaries.</summary>
    private void DrawBattleGrid(SpriteBatch batch)
    {
        var line = Color.White * 0.15f;
        // Columns + 1 vertical and Rows + 1 horizontal lines, so the outer border is drawn too.
        for (int c = 0; c <= Columns; c++)
        {
            _ui.FillWorldRect(batch, new Rectangle(c * TileSize, 0, 1, Rows * TileSize), line);
        }
        for (int r = 0; r <= Rows; r++)
        {
            _ui.FillWorldRect(batch, new Rectangle(0, r * TileSize, Columns * TileSize, 1), line);
        }
    }

    private struct Floater
    {
        public string Text;
        /// <summary>
        /// Total keeps the starting lifetime, so TickFloaters can tell how far through its life a
        /// floater is.
        /// </summary>
        public int X, Y, Ticks, Total;
        public Color Color;

        public Floater(string Text, int X, int Y, int Ticks, Color Color)
        {
            this.Text = Text;
            this.X = X;
            this.Y = Y;
            this.Ticks = Ticks;
            Total = Ticks;
            this.Color = Color;
        }
    }

    private void TickFloaters()
    {
        // Walks backwards so RemoveAt does not skip the next item, and writes the struct back
        // because the list hands out a copy.
        for (int i = _floaters.Count - 1; i >= 0; i--)
        {
            var floater = _floaters[i];
            // Up fast first, then a slow settle, in playback ticks.
            floater.Y += floater.Total - floater.Ticks < floater.Total / 3 ? -2 : 1;
            floater.Ticks--;
            if (floater.Ticks <= 0)
            {
                _floaters.RemoveAt(i);
            }
            else
            {
                _floaters[i] = floater;
            }
        }
    }

    /// <summary>Ordered input waits for the server's current turn regardless of animation.</summary>
    private bool CanAcceptInput => !_flow.AlreadyActed
        && (_flow.AwaitingLocalAction && _animTicks == 0
            || (_flow.IsWalking || _flow.HasPendingAction) && _flow.CanChooseLocalAction);

    private void HandleInput(KeyTracker keys, PointerTracker pointer)
    {
        var config = _ui.Settings;
        var menu = BuildMenu();
        // The menu is updated first, so its hover flag is current for the arena hover test below.
        var choice = _flow.IsWatcher ? null : _commandMenu.Update(
            pointer, menu, _layout);

        // The hovered arena cell, unless the pointer is over the HUD.
        var hover = _hoverUi.Update(
            pointer, _flow.DisplayState, _flow.UserName, _layout,
            _turnStrip.Hovering || _chat.Hovering || _commandMenu.Hovering);
        // The hover UI returns 1-based cells; they are stored 0-based with -1 for none.
        _hoverCol = hover.HasValue ? hover.Value.X - 1 : -1;
        _hoverRow = hover.HasValue ? hover.Value.Y - 1 : -1;

        if (_flow.IsWatcher)
        {
            // Watchers see everything, submit nothing — except the way out.
            if (keys.Pressed(Microsoft.Xna.Framework.Input.Keys.Escape))
            {
                _session.SendAll(_flow.StopWatching());
                _battleAnimations.Clear();
                _animTicks = 0;
            }
            return;
        }

        // With no living enemy, attack mode is dropped and an armed cast survives only if its
        // skill is still listed and enabled.
        if (!menu.HasLivingEnemy)
        {
            _targetMode = TargetMode.Move;
            if (_armedCast is { } armed && !menu.Skills.Any(s => s.Name == armed.Name && s.Enabled))
            {
                _armedCast = null;
            }
        }

        // An armed cast that needs no target fires at once from the caster's cell.
        TrySubmitImmediateCast();
        // Everything below changes or submits a choice, so it waits for CanAcceptInput.
        if (!CanAcceptInput)
        {
            return;
        }

        // A click in an open skill or item list cancels a walk in progress.
        if (pointer.Clicked && _commandMenu.Hovering
            && (_commandMenu.ShowingSkills || _commandMenu.ShowingItems))
        {
            CancelWalk();
        }
        if (choice is { } clicked)
        {
            ApplyChoice(clicked, menu);
            return;
        }

        // Keyboard commands; the flag tells whether a list is open or a command is armed.
        var handledCommand = BattleKeyboardInput.TryHandle(
            keys, config.Keybinds, _flow,
            _commandMenu.ShowingSkills || _commandMenu.ShowingItems
            || _armedCast is not null || _armedItem > 0
            || _targetMode != TargetMode.Move,
            _animTicks == 0, out var keyboardClick);
        if (handledCommand)
        {
            if (keyboardClick is { } click)
            {
                SubmitClick(click);
            }
            return;
        }

        // Move or Escape resets to move mode and drops every armed choice and open submenu.
        if (config.Keybinds.Pressed("battle.move", keys)
            || keys.Pressed(Keys.Escape))
        {
            CancelWalk();
            _targetMode = TargetMode.Move;
            _armedCast = null;
            _armedItem = 0;
            _commandMenu.CloseSubmenu();
        }
        if (config.Keybinds.Pressed("battle.attack", keys) && menu.CanAttack)
        {
            CancelWalk();
            _targetMode = TargetMode.Attack;
            _armedCast = null;
            _armedItem = 0;
            _commandMenu.CloseSubmenu();
        }
        if (config.Keybinds.Pressed("battle.skills", keys))
        {
            CancelWalk();
            _armedItem = 0;
            _commandMenu.OpenSkills();
        }
        if (config.Keybinds.Pressed("battle.items", keys))
        {
            CancelWalk();
            _armedCast = null;
            _commandMenu.OpenItems();
        }
        if (config.Keybinds.Pressed("battle.defend", keys))
        {
            Defend();
            return;
        }
        if (config.Keybinds.Pressed("battle.flee", keys))
        {
            Flee();
            return;
        }

        // The n-th pick binding selects row n - 1 of whichever list is open; disabled skills and
        // rows past the end are ignored.
        for (int n = 1; n <= InputMap.BattlePickActions.Count; n++)
        {
            if (config.Keybinds.Pressed(InputMap.BattlePickActions[n - 1], keys))
            {
                int row = n - 1;
                if (_commandMenu.ShowingSkills && row < menu.Skills.Count && menu.Skills[row].Enabled)
                {
                    ArmCast(menu.Skills[row]);
                    _commandMenu.CloseSubmenu();
                }
                else if (_commandMenu.ShowingItems && row < menu.Items.Count)
                {
                    CancelWalk();
                    _armedCast = null; _armedItem = menu.Items[row].Slot;
                    _commandMenu.CloseSubmenu();
                }
            }
        }

        // Checked again because the keys handled above can submit an action, after which clicks
        // must not go through.
        if (!CanAcceptInput)
        {
            return;
        }
        // A click outside the arena cells, or on the turn strip, cancels a walk in progress.
        if (pointer.Clicked && !_commandMenu.Hovering
            && (hover is null || _turnStrip.Hovering))
        {
            CancelWalk();
        }
        if (pointer.Clicked && !_commandMenu.Hovering && !_turnStrip.Hovering
            && hover is not null)
        {
            // An untargeted cast or an item that cannot be submitted yet cancels the walk instead.
            bool castHasTargeting = _armedCast is { Targeting: not null } targetedCast
                && targetedCast.Targeting is not null;
            // An untargeted cast or an armed item that the flow will not yet take cancels the walk
            // instead of submitting.
            if ((_armedCast is not null && !castHasTargeting || _armedItem > 0)
                && !_flow.CanSubmitTarget(_animTicks == 0))
            {
                CancelWalk();
            }
            else
            {
                _retryCast = null;
                int col = hover.Value.X, row = hover.Value.Y;
                if (_armedCast is { } armed)
                {
                    if (armed.Targeting is { } skillTargeting)
                    {
                        // The flow checks and builds the skill click; if it is held as pending,
                        // the cast moves to _retryCast so a rejection reply can re-arm it.
                        var retainedClick = _flow.ClickSkill(col, row, armed.Name, skillTargeting,
                            _animTicks == 0);
                        if (retainedClick.HasValue)
                        {
                            SubmitClick(retainedClick.Value);
                        }
                        if (_flow.HasPendingAction)
                        {
                            _retryCast = armed;
                            _armedCast = null;
                        }
                        return;
                    }
                    else if (!Act(BattleFlow.BuildSkill(col, row, armed.Name)))
                    {
                        return;
                    }
                }
                else if (_armedItem > 0)
                {
                    if (!Act(BattleFlow.BuildItem(col, row, _armedItem)))
                    {
                        return;
                    }
                }
                else
                {
                    // A plain click moves in move mode or attacks in attack mode, as the flow
                    // decides.
                    var click = _flow.ClickTile(col, row, _targetMode == TargetMode.Move,
                        _animTicks == 0);
                    if (click is not null)
                    {
                        SubmitClick(click.Value);
                    }
                }
                // Reached only after an accepted cast or item, or a tile click, so the armed
                // choice is cleared.
                _armedCast = null; _armedItem = 0;
            }
        }
    }

    /// <summary>
    /// Rebuilt on every call from the flow and the session's world data, empty party and
    /// consumables when there is no world.
    /// </summary>
    private ObleFen.Net.Session.BattleMenu BuildMenu() => new ObleFen.Net.Session.BattleMenu(
            _flow, _session.World?.Party ?? Array.Empty<ObleFen.Net.Wire.Hireling>(),
            _session.World?.Consumables ?? Array.Empty<ObleFen.Net.Session.HeldConsumable>());

    /// <summary>One click or Enter activation of the command menu.</summary>
    private void ApplyChoice(BattleChoice choice, ObleFen.Net.Session.BattleMenu menu)
    {
        // Attack and item choices cancel any walk; a skill choice is armed only if a listed skill
        // has the chosen name.
        switch (choice.Kind)
        {
            case BattleChoiceKind.Attack:
                CancelWalk();
                _targetMode = TargetMode.Attack;
                _armedCast = null;
                _armedItem = 0;
                break;
            case BattleChoiceKind.Skill:
                foreach (var skill in menu.Skills)
                {
                    if (skill.Name == choice.SkillName)
                    {
                        ArmCast(skill);
                        break;
                    }
                }
                break;
            case BattleChoiceKind.Item:
            {
                CancelWalk();
                _armedCast = null; _armedItem = choice.ItemSlot;
                break;
            }
            case BattleChoiceKind.Defend:
                Defend();
                break;
            case BattleChoiceKind.Flee:
                Flee();
                break;
        }
    }

    private void Defend()
    {
        SubmitImmediateCommand(BattleFlow.BuildDefend());
    }

    private void Flee()
    {
        SubmitImmediateCommand(BattleFlow.BuildFlee());
    }

    private void SubmitImmediateCommand(OutgoingMessage message)
    {
        // A refused command cancels the walk only when no other action is in flight.
        if (!Act(message) && _flow.InFlightAction is null)
        {
            CancelWalk();
        }
    }

    private void ArmCast(ObleFen.Net.Session.BattleSkillOption skill)
    {
        CancelWalk();
        // Arming a skill drops the item and may fire the skill at once if it needs no target.
        _armedCast = new Castable(skill.Name, skill.Targeting);
        _armedItem = 0;
        TrySubmitImmediateCast();
    }

    private void TrySubmitImmediateCast()
    {
        // Fires only a cast whose Targeting exists and has RequiresTarget false, when the flow
        // takes a target, input is accepted and there is an active unit.
        if (_armedCast is not { Targeting: { RequiresTarget: false } } cast
            || !_flow.CanSubmitTarget(_animTicks == 0) || !CanAcceptInput
            || _flow.State.Active is not { } caster)
        {
            return;
        }
        // The skill is aimed at the active unit's own cell; the cast stays armed if Act is
        // refused.
        var (col, row) = BattleState.CellOf(caster.X, caster.Y);
        if (Act(BattleFlow.BuildSkill(col, row, cast.Name)))
        {
            _armedCast = null;
        }
    }

    /// <summary>
    /// Drops any retained cast and stops the held walk.
    /// </summary>
    private void CancelWalk()
    {
        // The retained cast is dropped along with the walk, so a later rejection reply restores
        // nothing.
        _retryCast = null;
        _flow.CancelWalk();
    }

    private void SubmitClick(BattleClickResult click)
    {
        // A turn-ending click clears all armed state and is noted with the flow before it is sent.
        if (click.EndsTurn)
        {
            _retryCast = null;
            _armedCast = null;
            _armedItem = 0;
            _flow.NoteAction(click.Message);
        }
        _session.Send(click.Message);
    }

    /// <summary>
    /// Immediate battle commands are held by BattleFlow until their own reply arrives.
    /// </summary>
    private bool Act(ObleFen.Net.Session.OutgoingMessage message)
    {
        // The flow may refuse or hold the message; only a held message is noted and sent.
        if (_flow.RequestAction(message) is not { } held)
        {
            return false;
        }
        CancelWalk();
        // An armed item's name comes from inventory index _armedItem - 1, an empty string when
        // unknown or when no item is armed.
        string item = _armedItem > 0
            ? _session.World?.InventoryNames.ElementAtOrDefault(_armedItem - 1) ?? ""
            : "";
        _flow.NoteAction(held, item);
        _session.Send(held);
        return true;
    }
}
