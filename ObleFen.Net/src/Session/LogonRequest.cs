using ObleFen.Net.Lingo;
using ObleFen.Net.Protocol;

namespace ObleFen.Net.Session;

/// <summary>Builds the "Logon" MUS the original client sends first. The server
/// unmaps the envelope with runMusPluginFnc against the live server object, so the
/// method must exist there and the subject/recipient/args shape must match exactly.
/// Every rejection in logon() sends `doProblem(string)`, which the stock login
/// window surfaces verbatim: keep reasons player-resolvable and exact
/// ("Username or email is required.", "CAPTCHA verification failed.", "Password is
/// required.", "Invalid username or password.") so troubleshooting text survives.</summary>
public static class LogonRequest
{
    /// <summary>The movie the stock client asks the server to resolve pages for.
    /// The server's worldReq.liveWorld dereferences gServerInfo.videoFiles for it:
    /// any movie without a config entry crashes the handler before sendLogonInfo
    /// runs, and some later asset build then throws index-out-of-range while
    /// serving sprites to a world that still renders. "faria" is the default video
    /// (FS.config.ini [videoFiles]); a deployment keys its (resource, map) default
    /// by this id, so it must name a [videoFiles] key or that deployment's default
    /// lookup throws.</summary>
    public const string DefaultMovieId = "faria";

    /// <summary>
    /// The user name is sent twice, as SenderId and as the userID property. movieId defaults to
    /// DefaultMovieId and must name a configured video key. Subject, the single "System" recipient
    /// and the three property names must keep this exact shape for the server's handler.
    /// </summary>
    public static MusMessage Build(string userName, string password,
        string movieId = DefaultMovieId) => new()
    {
        Subject = "Logon",
        SenderId = userName,
        Recipients = new[] { "System" },
        // A PropList, not a string: the server does getaProp(tMsg.content, ...)
        // and getaProp needs something sortable, so a flat string crashes the
        // handler with 'Can't find sort() for value of type #string'.
        Content = new LPropList(
        [
            new(new LSymbol("movieID"), new LString(movieId)),
            new(new LSymbol("userID"), new LString(userName)),
            new(new LSymbol("password"), new LString(password)),
        ]),
    };
}
