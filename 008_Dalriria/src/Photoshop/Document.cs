/*
 * Declares a late-bound IDispatch document interface for COM interop, exposing the document name
 * and a SaveAs call; each member is reached by its DispId, so those numbers must match the
 * server's dispatch table.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Photoshop
{
    [Guid("B1ADEFB6-C536-42D6-8A83-397354A769F8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    [TypeIdentifier]
    public interface Document
    {
        [DispId(1886282093)]
        string Name
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispId(1886282093)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(1400258931)]
        void SaveAs([In] [MarshalAs(UnmanagedType.BStr)] string SaveIn, [In] [Optional]
            [MarshalAs(UnmanagedType.Struct)]
            object Options, [In] [Optional] [MarshalAs(UnmanagedType.Struct)]
            object AsCopy, [In] [Optional] [MarshalAs(UnmanagedType.Struct)]
            object ExtensionType);
    }
}
