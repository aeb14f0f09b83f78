using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// Local declaration of the shell's IShellFolderViewDual COM interface (matched by GUID),
    /// the base of IShellFolderViewDual2. Its members are not declared: nothing calls them.
    /// </summary>
    [ComImport, Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85"), TypeIdentifier]
    public interface IShellFolderViewDual
    {
    }
}
