namespace ObleFen.Net.Session;

/// <summary>
/// Which way an actor faces toward a target cell: the dominant axis of the delta
/// decides, so a diagonal aim still gets one of the four wire directions (client
/// turns are cardinal). FSO's own faceCurrentTarget does the inverse atan2 mapping
/// client-side for the local slot only; the C# client owns the authoritative wire
/// FaceDir derivation for every slot.
/// </summary>
public static class BattleFacing
{
    public static char Toward(int fromX, int fromY, int toX, int toY, char current)
    {
        int dx = toX - fromX, dy = toY - fromY;
        // Same cell gives no direction, so the current facing is kept.
        if (dx == 0 && dy == 0)
        {
            return current;
        }

        // Ties go to the horizontal axis, and y grows southward: delta (3,-3) gives 'E', (1,-4)
        // gives 'N'.
        return Math.Abs(dx) < Math.Abs(dy) ? dy > 0 ? 'S' : 'N' : dx > 0 ? 'E' : 'W';
    }
}
