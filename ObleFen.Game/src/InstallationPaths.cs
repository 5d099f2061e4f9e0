namespace ObleFen.Game;

/// Locates layout-independent installation resources.
internal static class InstallationPaths
{
    /// Contents/Resources sibling of an executable installed in Contents/MacOS.
    public static string? BundleResource(string executableDirectory, string folder, string file)
    {
        var directory = new DirectoryInfo(executableDirectory);
        // Only the Name.app/Contents/MacOS layout is recognised. Any other layout returns null.
        if (directory.Name != "MacOS" ||
            directory.Parent is not { Name: "Contents" } contents)
        {
            return null;
        }
        // The path is built without checking that it exists.
        return Path.Combine(contents.FullName, "Resources", folder, file);
    }
}
