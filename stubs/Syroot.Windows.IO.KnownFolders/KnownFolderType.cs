// Stand-in for Syroot.Windows.IO.KnownFolders' KnownFolderType: the known folders the app asks for.
namespace Syroot.Windows.IO
{
    public enum KnownFolderType
    {
        Downloads
    }
}
