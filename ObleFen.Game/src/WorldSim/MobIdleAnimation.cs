using System;
using System.Collections.Generic;

namespace ObleFen.Game.WorldSim;

/// <summary>Fantasia's idle walk-and-stop cycle for facing mobs, or its pause/dance cycle for opted-out mobs.</summary>
public sealed class MobIdleAnimation(Func<string, bool> hasSprite)
{
    /// <summary>
    /// The frame index is tick / 16 modulo the cycle length, so tick 40 picks frame 2.
    /// </summary>
    private const int Cadence = 16; // Renderer passes 1,333 µs; 16 ticks at 90Hz are about 0.178s.
    private readonly Dictionary<(string Sprite, char Direction), (string Stand, string[] Dance)> _frames = [];
    private readonly Dictionary<string, (string[] Cycle, string[] Dance)> _npcFrames = new(StringComparer.Ordinal);

    /// <summary>
    /// Results are cached per sprite and use the first of S, N, E, W that has Dance frame 1. The
    /// return value is the south stand plus the dance frames, for loading, while NpcFrame cycles
    /// only the dance frames. With no dance, both hold just the south stand.
    /// </summary>
    public IReadOnlyList<string> PrepareNpc(string sprite)
    {
        if (_npcFrames.TryGetValue(sprite, out var frames))
            return frames.Dance;
        foreach (var direction in "SNEW")
        {
            if (!hasSprite($"{sprite}-Dance-{direction}-1"))
                continue;
            var (stand, dance) = Resolve(sprite, direction);
            string[] all = [Resolve(sprite, 'S').Stand, .. dance];
            _npcFrames.Add(sprite, frames = (dance, all));
            return frames.Dance;
        }
        string[] resting = [Resolve(sprite, 'S').Stand];
        _npcFrames.Add(sprite, frames = (resting, resting));
        return frames.Dance;
    }

    /// <summary>
    /// Empty until PrepareNpc has run for this sprite.
    /// </summary>
    public string NpcFrame(string sprite, int animationTick) =>
        _npcFrames.TryGetValue(sprite, out var frames)
            ? frames.Cycle[animationTick / Cadence % frames.Cycle.Length]
            : "";

    /// <summary>Every sprite key a mob in this direction can show at draw time — stand, then dance.</summary>
    public IReadOnlyList<string> Prepare(string sprite, char direction) =>
        [Resolve(sprite, direction).Stand, .. Resolve(sprite, direction).Dance];

    /// <summary>The frame to draw now; the art is custom per mob, so beyond the listed names there is none.</summary>
    public string Frame(string sprite, char direction, bool dances, int animationTick)
    {
        // Empty until Prepare has resolved this sprite and direction.
        if (!_frames.TryGetValue((sprite, direction), out var frames))
            return "";
        return dances ? frames.Dance[animationTick / Cadence % frames.Dance.Length] : frames.Stand;
    }

    private (string Stand, string[] Dance) Resolve(string sprite, char direction)
    {
        if (_frames.TryGetValue((sprite, direction), out var resolved))
            return resolved;

        var rest = $"{sprite}-F1-{direction}";
        var prefix = $"{sprite}-Dance-{direction}-";
        var found = new List<string>();
        // Takes consecutive dance frames from 1, stopping at the first gap or after 12.
        for (var frame = 1; hasSprite(prefix + frame) && frame <= 12; frame++)
            found.Add(prefix + frame);
        // Without a recorded dance, cycle the real walk animation's frames in their recorded order.
        resolved = (rest, found.Count > 0 ? [.. found] : [rest, $"{sprite}-F4-{direction}", rest, $"{sprite}-F2-{direction}"]);
        _frames.Add((sprite, direction), resolved);
        return resolved;
    }
}
