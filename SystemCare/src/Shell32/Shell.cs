using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// The Windows shell object (Shell.Application) as SystemInitViewModel uses it: NameSpace opens a
    /// folder. Its members are called by name through IDispatch.
    /// </summary>
    [ComImport, Guid("D8F015C0-C278-11CE-A49E-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), CoClass(typeof(ShellClass))]
    public interface Shell
    {
        Folder NameSpace([In] object vDir);
    }

    /// <summary>The class `new Shell()` creates.</summary>
    [ComImport, Guid("13709620-C279-11CE-A49E-444553540000")]
    public class ShellClass
    {
    }

    /// <summary>A shortcut's link, as FolderItem.GetLink returns it; Path is its target.</summary>
    [ComImport, Guid("88A05C00-F000-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ShellLinkObject
    {
        string Path { get; }
    }
}
