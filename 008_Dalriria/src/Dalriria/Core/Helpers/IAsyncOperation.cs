/*
 * COM interop declaration of the Windows shell interface IAsyncOperation, through which a
 * drag-and-drop data object can run its transfer asynchronously. The GUID and the IUnknown base
 * must match the native definition, and the methods must stay in native vtable order. BOOL values
 * are passed as int.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Dalriria.Core.Helpers
{
    // https://msdn.microsoft.com/en-us/library/bb776097.aspx
    [ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAsyncOperation
    {
        void SetAsyncMode([In] int fDoOpAsync);
        void GetAsyncMode(out int pfIsOpAsync);
        void StartOperation([In] IBindCtx pbcReserved);
        void InOperation(out int pfInAsyncOp);
        void EndOperation([In] int hResult, [In] IBindCtx pbcReserved, [In] UInt32 dwEffects);
    }
}
