/*
 * Keeps one token per email in a Latchkey store that is opened lazily and shared under a single
 * lock. CheckAvailability must return true before Read, Write or Delete, which otherwise throw
 * InvalidOperationException.
 */
using Latchkey;

namespace ObleFen.Net.Session;

public sealed class NativeCredentialVault : ICredentialVault
{
    readonly Func<bool> verifyPersistence;
    readonly Func<ILatchkey> openStore;
    readonly object _access = new();
    ILatchkey? _store;

    public NativeCredentialVault(Func<bool> verifyPersistence, Func<ILatchkey> openStore)
    {
        this.verifyPersistence = verifyPersistence;
        this.openStore = openStore;
    }
    public NativeCredentialVault() : this(() => Latchkey.Latchkey.VerifyPersistence("FENVOFEN"), () => LatchkeyFactory.Create("FENVOFEN")) { }

    public bool CheckAvailability()
    {
        lock (_access)
        {
            // A failed persistence check drops any store already opened, so later reads throw
            // until a check succeeds again.
            if (!verifyPersistence()) { _store = null; return false; }
            // The store is opened once and reused by every later successful check.
            _store ??= openStore();
            return true;
        }
    }

    public string? Read(string email) { lock (_access) return Store.Get(email); }
    public void Write(string email, string token) { lock (_access) Store.Set(email, token); }
    public void Delete(string email) { lock (_access) Store.Delete(email); }

    ILatchkey Store => _store ?? throw new InvalidOperationException("Credential vault unavailable");
}
