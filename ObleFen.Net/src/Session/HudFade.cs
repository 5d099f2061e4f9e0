namespace ObleFen.Net.Session;

/// <summary>
/// Combat HUD visibility driver: glance-first fading. The chrome (slot
/// backdrops) stays quiet while the world plays, content and stat badges stay
/// legible, and everything eases to full while the player is engaged — a
/// nearby monster, feed activity, or the brief hold after the action ends.
/// Two independent curves: the chrome idles lower than content so the scene
/// stays clean without the numbers ever dimming.
/// </summary>
public sealed class HudFade
{
    /// <summary>
    /// Idle alphas at engagement 0. For chrome, half engagement gives 0.2 + 0.8 × 0.5 = 0.6.
    /// </summary>
    public const float ChromeIdle = 0.2f;
    public const float ContentIdle = 0.85f;
    public const float EmptySlotIdle = 0.12f;
    private const float Step = 1f / 9f; // full fade in/out over ~9 frames (~150ms at 60fps)

    private float _engagement;
    private int _hold;

    public float Engagement => _engagement;

    /// <summary>Advance one frame toward the engaged or idle state.</summary>
    public void Tick(bool engaged, int holdFrames = 0)
    {
        // A new hold only extends the current one and never cuts it short.
        if (holdFrames > _hold)
        {
            _hold = holdFrames;
        }

        // The target is taken before the decrement, so a hold of N keeps this and the next N−1
        // ticks engaged.
        var target = engaged || _hold > 0;
        if (_hold > 0)
        {
            _hold--;
        }

        // Clamped, so long idle or engaged runs never overshoot the 0..1 range.
        _engagement = Math.Clamp(_engagement + (target ? Step : -Step), 0f, 1f);
    }

    /// <summary>Alpha for a chrome element whose idle resting alpha is given.</summary>
    public float Alpha(float idleAlpha) => idleAlpha + (1f - idleAlpha) * _engagement;
}
