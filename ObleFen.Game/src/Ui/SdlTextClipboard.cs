/*
 * Reads the system clipboard as text by calling SDL2's SDL_GetClipboardText through function
 * pointers resolved at run time. The native library is loaded once, on the first GetText, with its
 * file name chosen by operating system. Each buffer that SDL returns is copied into a managed
 * string and then released with SDL_free.
 */
using System.Runtime.InteropServices;

namespace ObleFen.Game.Ui;

public sealed class SdlTextClipboard : ITextClipboard
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetClipboardText();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Free(IntPtr memory);

    /// <summary>
    /// Lazy caches the result of its factory, including an exception from it, so a failed load is
    /// thrown again on every later call.
    /// </summary>
    private static readonly Lazy<(GetClipboardText GetText, Free Release)> Bindings = new(LoadBindings);

    public string GetText()
    {
        var (getText, release) = Bindings.Value;
        IntPtr text = getText();
        try
        {
            // A null pointer becomes null here, which is turned into the empty string.
            return Marshal.PtrToStringUTF8(text) ?? "";
        }
        finally
        {
            // SDL owns the buffer and it must go back through SDL_free, even if the conversion
            // throws.
            release(text);
        }
    }

    private static (GetClipboardText GetText, Free Release) LoadBindings()
    {
        string library = OperatingSystem.IsWindows()
            ? "SDL2.dll"
            : OperatingSystem.IsMacOS()
                ? "libSDL2.dylib"
                : "libSDL2-2.0.so.0";
        // The search starts from the assembly that defines Game. On success the handle stays
        // loaded because the delegates point into it.
        IntPtr handle = NativeLibrary.Load(library, typeof(Microsoft.Xna.Framework.Game).Assembly, default);
        try
        {
            var getText = Marshal.GetDelegateForFunctionPointer<GetClipboardText>(
                NativeLibrary.GetExport(handle, "SDL_GetClipboardText"));
            var release = Marshal.GetDelegateForFunctionPointer<Free>(
                NativeLibrary.GetExport(handle, "SDL_free"));
            return (getText, release);
        }
        catch
        {
            // If either export is missing, the library is unloaded before the error is rethrown.
            NativeLibrary.Free(handle);
            throw;
        }
    }
}
