/*
 * Declares two Shell COM interfaces locally as type-equivalent embedded types (TypeIdentifier):
 * Folder.ParseName looks up an item by name and returns a FolderItem, whose GetLink property
 * returns that item's link object as an IDispatch.
 */
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    #region Shell32
    [ComImport, DefaultMember("Title"), TypeIdentifier, Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    public interface Folder
    {
        [DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);
    }

    [ComImport, TypeIdentifier, DefaultMember("Name"), Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    public interface FolderItem
    {
        object GetLink
        {
            [DispId(0x60020005)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }
    #endregion
}
