namespace ObleFen.Game;

/// <summary>The debug overlay switch (F3 by default), shared by the world and battle scenes.</summary>
public static class DebugState
{
    public static bool Enabled { get; private set; }

    public static void Toggle() => Enabled = !Enabled;
}
