/*
 * Three client-side state holders. AdventureBookView keeps the party and box hireling rows, a
 * focus flag and one cursor per list; Apply moves the cursors over to the refreshed rows, and
 * Transfer turns the current selection into a withdraw or deposit message. AsyncOperationGate runs
 * async operations one at a time through a single-permit semaphore, and it counts pending callers
 * so the semaphore is only disposed once the last of them has left. AuthFlow steps through login
 * and character creation: the Begin and submit methods set a waiting state, and the On…Result
 * methods parse the HTTP status and JSON body, then either move to character selection or record
 * an error string.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

// Owns the selected panel index and any reorganised party/box rows across shard refreshes.
// The server retains the actual membership; the two lists are a transient client convenience.
public sealed class AdventureBookView
{
    public IReadOnlyList<HirelingView> Party { get; private set; } = Array.Empty<HirelingView>();
    public IReadOnlyList<HirelingView> Box { get; private set; } = Array.Empty<HirelingView>();
    public bool BoxFocused { get; private set; }
    public int PartyIndex { get; private set; }
    public int BoxIndex { get; private set; }
    public int Index => BoxFocused ? BoxIndex : PartyIndex;
    public IReadOnlyList<HirelingView> FocusedRows => BoxFocused ? Box : Party;
    public HirelingView? Selected => FocusedRows.Count == 0 ? null : FocusedRows[Index];
    /// <summary>
    /// The total is shown against a fixed 5, for example "3 / 5".
    /// </summary>
    public string PartyCounter => $"{Party.Count} / {5}";
    public string BoxCounter => $"{Box.Count} stored";
    public bool BoxEmpty => Box.Count == 0;
    public string ActionHint => BoxFocused ? "Take to party" : "Send to box";
    public string ActionLabel => ActionHint.ToUpperInvariant();
    public string Location => BoxFocused ? "In box" : "In party";

    public void Apply(IReadOnlyList<Hireling> party, IReadOnlyList<Hireling> box)
    {
        // The cursors must be recomputed before Party and Box are replaced, because RefreshedIndex
        // reads the old rows to find out which hireling was selected.
        PartyIndex = RefreshedIndex(Party, PartyIndex, party);
        BoxIndex = RefreshedIndex(Box, BoxIndex, box);
        Party = party.Select(HirelingView.From).ToArray();
        Box = box.Select(HirelingView.From).ToArray();
    }

    public void ToggleFocus() => BoxFocused = !BoxFocused;

    // Identity binds name+class+genetics. A reorder preserves the selected identity; if that
    // identity split, the original row remains selected to fail closed instead of chasing it.
    private static int RefreshedIndex(
        IReadOnlyList<HirelingView> previous, int index, IReadOnlyList<Hireling> refreshed)
    {
        // This is the fallback position: the old index limited to the new list. An index of 4 with
        // 3 refreshed rows becomes 2, and with 0 rows it becomes 0.
        int clamped = Clamp(index, refreshed.Count);
        if (previous.Count == 0) return clamped;
        var selected = previous[index].Hireling;
        Func<Hireling, bool> same = row => row.Name == selected.Name
            && row.Class == selected.Class
            && row.Genetics == selected.Genetics;
        // If the selected identity appeared more than once in the old rows, there is no telling
        // which one was meant, so the position is kept.
        if (previous.Count(row => same(row.Hireling)) != 1) return clamped;
        int match = -1;
        for (int i = 0; i < refreshed.Count; i++)
        {
            if (!same(refreshed[i])) continue;
            // A second match in the refreshed rows is just as ambiguous, so this also falls back
            // to the clamped position.
            if (match >= 0) return clamped;
            match = i;
        }
        // For example, old rows [A, B, C] with B selected and refreshed rows [B, A] give index 0.
        // If no row matches, the clamped index is used.
        return match < 0 ? clamped : match;
    }

    /// <summary>
    /// Math.Max keeps the upper bound at 0 or more for an empty list; without it Math.Clamp would
    /// throw because max would be less than min.
    /// </summary>
    private static int Clamp(int index, int count) => Math.Clamp(index, 0, Math.Max(0, count - 1));

    public OutgoingMessage? Transfer()
    {
        var selected = Selected;
        // When nothing is selected, no message is built. Box focus withdraws the hireling's slot
        // and party focus deposits it.
        return selected is null ? null
            : BoxFocused ? WorldFlow.BuildAdventureBookWithdraw(selected.Hireling.Slot)
            : WorldFlow.BuildAdventureBookDeposit(selected.Hireling.Slot);
    }

    public void Select(bool box, int index)
    {
        BoxFocused = box;
        if (box) BoxIndex = Clamp(index, Box.Count);
        else PartyIndex = Clamp(index, Party.Count);
    }

    public void Move(int delta)
    {
        // Count is added before the modulo so stepping back from the first row wraps around: index
        // 0, delta -1, 3 rows gives (0 - 1 + 3) % 3 = 2. This holds while delta is no more than
        // the row count.
        if (FocusedRows.Count > 0) Select(BoxFocused, (Index + delta + FocusedRows.Count) % FocusedRows.Count);
    }
}

// Serialises a live backend operation without entering its socket implementation. Dispose
// defers releasing the semaphore until in-flight and queued operations have finished; it
// assumes the caller stops submitting new work.
internal sealed class AsyncOperationGate : IDisposable
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly object _lifetime = new();
    /// <summary>
    /// This counts callers from entry to their finally block, including those still waiting on the
    /// semaphore.
    /// </summary>
    private int _pending;
    private bool _disposed;

    public async Task<T> RunAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
    {
        lock (_lifetime)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The disposed check and the increment share the lock, so Dispose cannot free the
            // semaphore between this check and WaitAsync.
            _pending++;
        }
        bool acquired = false;
        try
        {
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            // If WaitAsync is cancelled or throws, no permit is held, so the finally block must
            // skip Release.
            acquired = true;
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            if (acquired) _semaphore.Release();
            lock (_lifetime)
            {
                _pending--;
                // The last caller to leave after Dispose frees the semaphore in Dispose's place.
                if (_disposed && _pending == 0) _semaphore.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_lifetime)
        {
            if (_disposed) return;
            _disposed = true;
            // While callers are pending, disposal is left to their finally blocks.
            if (_pending == 0) _semaphore.Dispose();
        }
        GC.SuppressFinalize(this);
    }
}

// Client-only authentication and character-selection state. The server remains authoritative;
// this navigator just records its token, roster, and rejection without making transport choices.
public sealed class AuthFlow
{
    private readonly List<CharacterSummary> _characters = new();

    public AuthState State { get; private set; }
    public string Token { get; private set; } = "";
    public IReadOnlyList<CharacterSummary> Characters => _characters;
    public string? AuthError { get; private set; }
    public string? CreationError { get; private set; }
    public CharacterSummary? Chosen { get; private set; }

    /// <summary>
    /// Returns to credential entry and clears the token, roster, choice and both error messages.
    /// </summary>
    public void Reset()
    {
        Token = "";
        _characters.Clear();
        Chosen = null;
        AuthError = null;
        CreationError = null;
        State = AuthState.EnteringCredentials;
    }

    public void BeginLogin()
    {
        State = AuthState.Authenticating;
        AuthError = null;
    }

    public void OnLoginResult(int status, string body)
    {
        // Success needs status 200 and a non-empty token; the character list may be empty.
        if (status == 200 && TryParseLogin(body, out var token, out var characters))
        {
            Token = token;
            _characters.Clear();
            _characters.AddRange(characters);
            State = AuthState.SelectingCharacter;
        }
        else
        {
            // The server's "error" string is preferred; if it is missing or empty, or the body is
            // not JSON, the status code goes into the fallback text.
            AuthError = ParseError(body) ?? $"login failed ({status})";
            State = AuthState.AuthFailed;
        }
    }

    public void BeginCreate()
    {
        State = AuthState.Creating;
        CreationError = null;
    }

    public void CancelCreate()
    {
        State = AuthState.SelectingCharacter;
        CreationError = null;
    }

    public void OnCreateSubmit()
    {
        State = AuthState.CreatePending;
        CreationError = null;
    }

    public void OnCreateResult(int status, string body)
    {
        // On success the returned token replaces the current one and the new character is appended
        // to the roster.
        if (status == 200 && TryParseCreate(body, out var token, out var created))
        {
            Token = token;
            _characters.Add(created);
            State = AuthState.SelectingCharacter;
        }
        else
        {
            CreationError = ParseError(body) ?? $"create failed ({status})";
            // On failure the flow goes back to Creating so the form can be shown again with the
            // error.
            State = AuthState.Creating;
        }
    }

    public void Choose(CharacterSummary character)
    {
        Chosen = character;
        State = AuthState.Launching;
    }

    private static bool TryParseLogin(string body, out string token, out List<CharacterSummary> characters)
    {
        token = "";
        characters = new List<CharacterSummary>();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            token = Str(root, "token");
            if (root.TryGetProperty("characters", out var list) && list.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var element in list.EnumerateArray())
                    characters.Add(ParseCharacter(element));
            // A body that is valid JSON but has no string token still counts as a failure.
            return token.Length > 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static bool TryParseCreate(string body, out string token, out CharacterSummary character)
    {
        token = "";
        character = new CharacterSummary("", "", "");
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            token = Str(root, "token");
            if (root.TryGetProperty("character", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Object)
                character = ParseCharacter(c);
            // Both the token and the character name must be non-empty.
            return token.Length > 0 && character.Name.Length > 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static CharacterSummary ParseCharacter(System.Text.Json.JsonElement c)
        => new(Str(c, "name"), Str(c, "body_model"), Str(c, "head"));

    /// <summary>
    /// An empty error string is mapped to null so callers fall back to their status-based message.
    /// </summary>
    private static string? ParseError(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var error = Str(doc.RootElement, "error");
            return error.Length == 0 ? null : error;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives "" when the element is not an object or the property is missing or not a string, so
    /// the parsers never throw on a wrong shape.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string prop)
        => e.ValueKind == System.Text.Json.JsonValueKind.Object
           && e.TryGetProperty(prop, out var v)
           && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
