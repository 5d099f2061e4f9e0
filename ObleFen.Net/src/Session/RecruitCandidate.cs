namespace ObleFen.Net.Session;

/// <summary>
/// How the recruit macro addresses a follower: either a personal spawn
/// (map + entity id) or a shared-slot ground hireling, which carries its slot so
/// the macro can name it.
/// </summary>
public abstract record RecruitAddress
{
    /// <summary>
    /// The private constructor means only the two nested records can derive, so an address is
    /// always one of them.
    /// </summary>
    private RecruitAddress() { }

    public sealed record SharedSlot(int Slot) : RecruitAddress;
    public sealed record PersonalEntity(string Map, string EntityId) : RecruitAddress;
}

/// <summary>
/// One follower the recruit macro can resolve; class, coords and hp let the
/// picker describe candidates.
/// </summary>
public sealed record RecruitCandidate(
    string Class, int X, int Y, int Hp, int HpMax, RecruitAddress Address);
