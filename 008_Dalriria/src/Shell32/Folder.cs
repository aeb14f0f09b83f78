/*
 * Declares embedded COM interop views of the Shell automation interfaces: a folder view that
 * returns its selected items, a collection of items, and one item's name and path. TypeIdentifier
 * marks them for type equivalence, so the runtime matches them to the Shell's own types by GUID
 * without needing a separate interop assembly. The DispIds identify each member for automation
 * clients.
 */
using Shell32;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;


namespace Shell32
{
    #region Component Interface for Shell Folder Dual Programming Model
    [ComImport, Guid("31C147B6-0ADE-4A3C-B514-DDF932EF6D17"), TypeIdentifier]
    public interface IShellFolderViewDual2 : IShellFolderViewDual
    {
        /// <summary>
        /// The returned COM interface pointer is wrapped as a FolderItems, so the caller reads the
        /// selection through its Count and enumeration.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems SelectedItems();
    }
    #endregion
}

namespace Shell32
{
    #region Dual Mode Components For Shell Folder
    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), DefaultMember("Name"), TypeIdentifier]
    public interface FolderItem
    {
        /// <summary>
        /// DispId 0 makes Name the default member, which agrees with the DefaultMember attribute on
        /// the interface.
        /// </summary>
        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            [param: MarshalAs(UnmanagedType.BStr), In]
			set;
        }
        /// <summary>
        /// Only a getter is declared, so Path is read-only through this view.
        /// </summary>
        [DispId(0x60020004)]
        string Path
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }


    [ComImport, Guid("744129E0-CBE5-11CE-8350-444553540000"), TypeIdentifier]
    public interface FolderItems : IEnumerable
    {
        [DispId(0x60020000)]
        int Count
        {
            [DispId(0x60020000), MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        /// <summary>
        /// DispId -4 is the standard new-enum member. The custom marshaler turns the returned COM
        /// enumerator into a .NET IEnumerator, so a foreach loop can walk the items directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
    #endregion Dual Code
}
