/*
 * Lets a drag carry files that are only written when dropped, plus any other clipboard formats as
 * byte arrays. Each offered format is stored as a function from the requested index to bytes.
 * GetData copies those bytes into global memory or a stream for the caller. For FileContents the
 * index picks the file, and that file's StreamContents runs between the start and end actions.
 * Drag state comes from the static DoDragDrop and the private DropSource, and the drop target's
 * async calls only set and report flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;

namespace Dalriria.UI
{
    /// <summary>
    /// A drag-and-drop data object whose files do not exist yet: Explorer gets their names
    /// (FileGroupDescriptorW) and asks for their bytes (FileContents) only when they are dropped,
    /// and each file's StreamContents then writes them. Other formats are plain bytes. The drop may
    /// run on a thread of the drop target (asynchronous mode), so the start and end actions, called
    /// around each file's StreamContents, may run off the UI thread.
    /// </summary>
    [ComVisible(true)]
    public class VirtualFileDataObject : System.Runtime.InteropServices.ComTypes.IDataObject, VirtualFileDataObject.IDataObjectAsyncCapability
    {
        private const int S_OK = 0;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DATA_S_SAMEFORMATETC = 0x00040130;
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const uint FD_WRITESTIME = 0x20;
        private const uint FD_PROGRESSUI = 0x4000;

        private readonly Action<VirtualFileDataObject> _startAction;
        private readonly Action<VirtualFileDataObject> _endAction;
        /// <summary>
        /// Keyed by clipboard format id; each producer takes the FORMATETC lindex, which only the
        /// FileContents producer uses, to pick a file.
        /// </summary>
        private readonly Dictionary<short, Func<int, byte[]>> _data = new Dictionary<short, Func<int, byte[]>>();
        /// <summary>
        /// Starts true, so GetAsyncMode reports asynchronous support until the drop target calls
        /// SetAsyncMode.
        /// </summary>
        private bool _asyncMode = true;
        private bool _inOperation;

        /// <summary>
        /// A file offered by the data object: its name, its time and the writer of its bytes.
        /// </summary>
        public class FileDescriptor
        {
            public string Name { get; set; }

            public DateTime? ChangeTimeUtc { get; set; }

            public Action<Stream> StreamContents { get; set; }
        }

        public VirtualFileDataObject(Action<VirtualFileDataObject> startAction, Action<VirtualFileDataObject> endAction)
        {
            _startAction = startAction;
            _endAction = endAction;
        }

        /// <summary>
        /// Offers the files (replacing any set before).
        /// </summary>
        public void SetData(IEnumerable<FileDescriptor> files)
        {
            // Snapshots the sequence, so later changes to the caller's collection do not alter the
            // offered files, and the index used for FileContents matches the order in the
            // descriptor.
            var list = files.ToList();
            _data[FormatId("FileGroupDescriptorW")] = index => GroupDescriptor(list);
            _data[FormatId("FileContents")] = index => Contents(list[index]);
        }

        /// <summary>
        /// Offers bytes in the named clipboard format.
        /// </summary>
        public void SetData(string format, byte[] data)
        {
            // The array is held by reference and returned for every index.
            _data[FormatId(format)] = index => data;
        }

        /// <summary>
        /// Drags the data object from the mouse position until the mouse button is released or Escape
        /// pressed; returns what the drop target did.
        /// </summary>
        public static DragDropEffects DoDragDrop(VirtualFileDataObject dataObject, DragDropEffects allowedEffects)
        {
            // The native return code is not looked at; only the effect reported by the drop target
            // is returned.
            DoDragDrop(dataObject, new DropSource(), (int)allowedEffects, out int effect);
            return (DragDropEffects)effect;
        }

        private static short FormatId(string format)
        {
            // Registers the name if needed; the cast keeps the 16 bits that FORMATETC.cfFormat
            // carries, so registered ids in the upper half still match as negative shorts.
            return (short)DataFormats.GetDataFormat(format).Id;
        }

        private static byte[] GroupDescriptor(List<FileDescriptor> files)
        {
            // FILEGROUPDESCRIPTORW: the count, then one 592-byte FILEDESCRIPTORW per file.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // With two files the result is 4 + 2 × 592 = 1188 bytes: 4 flags + 52 zero bytes + 8
            // write time + 8 size + 520 name per file.
            writer.Write((uint)files.Count);
            foreach (var file in files)
            {
                // FD_WRITESTIME tells the target the write time field is valid; FD_PROGRESSUI asks
                // for progress UI, so a file without a time yields flags 0x4000.
                writer.Write(file.ChangeTimeUtc.HasValue ? FD_WRITESTIME | FD_PROGRESSUI : FD_PROGRESSUI);
                writer.Write(new byte[16 + 8 + 8 + 4 + 8 + 8]); // clsid, sizel, pointl, attributes, creation and access times
                writer.Write(file.ChangeTimeUtc.HasValue ? file.ChangeTimeUtc.Value.ToFileTimeUtc() : 0L);
                writer.Write(new byte[4 + 4]); // size (not known before the download)
                var name = new byte[520];
                // At most 259 characters (518 bytes) are written into the 520-byte buffer, so the
                // name always ends with a zero character; a null Name throws here.
                Encoding.Unicode.GetBytes(file.Name, 0, Math.Min(file.Name.Length, 259), name, 0);
                writer.Write(name);
            }
            return stream.ToArray();
        }

        private byte[] Contents(FileDescriptor file)
        {
            // The end action runs in finally, so it still runs when StreamContents throws, and the
            // exception then reaches GetData's caller.
            _startAction?.Invoke(this);
            try
            {
                var stream = new MemoryStream();
                // The whole file is buffered in memory before it is handed over; a null writer
                // yields an empty file.
                file.StreamContents?.Invoke(stream);
                return stream.ToArray();
            }
            finally
            {
                _endAction?.Invoke(this);
            }
        }

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            // The lookup is by format id alone; the aspect in the request is not checked, and the
            // request must accept global memory or a stream.
            if (!_data.TryGetValue(format.cfFormat, out var get) || (format.tymed & (TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM)) == 0)
            {
                throw new COMException("Format not offered", DV_E_FORMATETC);
            }
            // For FileContents, an lindex outside the file list throws ArgumentOutOfRangeException
            // from the list indexer.
            byte[] bytes = get(format.lindex);
            // At least one byte is allocated so an empty result still gets a real block.
            IntPtr global = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, global, bytes.Length);
            medium = new STGMEDIUM();
            // When the caller accepts both media, global memory is chosen.
            if ((format.tymed & TYMED.TYMED_HGLOBAL) != 0)
            {
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = global;
            }
            else
            {
                // With deleteOnRelease true, the stream owns the block and frees it when the
                // stream is released.
                CreateStreamOnHGlobal(global, true, out IntPtr stream);
                medium.tymed = TYMED.TYMED_ISTREAM;
                medium.unionmember = stream;
            }
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        {
            throw new COMException("Not supported", E_NOTIMPL);
        }

        public int QueryGetData(ref FORMATETC format)
        {
            // Only the format id is checked, so a request for an unsupported medium still gets
            // S_OK here but fails in GetData.
            return _data.ContainsKey(format.cfFormat) ? S_OK : DV_E_FORMATETC;
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            // Every format is reported as its own canonical form.
            formatOut = formatIn;
            return DATA_S_SAMEFORMATETC;
        }

        /// <summary>
        /// Keeps what the drop target or the shell's drag image helper stores (in memory only).
        /// </summary>
        public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release)
        {
            if (medium.tymed != TYMED.TYMED_HGLOBAL)
            {
                throw new COMException("Not supported", E_NOTIMPL);
            }
            // GlobalSize may exceed what was written, so the copy can include trailing bytes; the
            // stored format then serves these bytes back through GetData for any index.
            var bytes = new byte[(int)(ulong)GlobalSize(medium.unionmember)];
            Marshal.Copy(GlobalLock(medium.unionmember), bytes, 0, bytes.Length);
            GlobalUnlock(medium.unionmember);
            _data[format.cfFormat] = index => bytes;
            if (release)
            {
                // Called only when the caller passes ownership; otherwise the caller keeps the
                // medium and only the copied bytes are kept.
                ReleaseStgMedium(ref medium);
            }
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET)
            {
                throw new COMException("Not supported", E_NOTIMPL);
            }
            // Every stored format is listed, including ones the drop target set, each with lindex
            // -1 meaning the whole data.
            var formats = _data.Keys.Select(id => new FORMATETC
            {
                cfFormat = id,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = id == FormatId("FileContents") ? TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL : TYMED.TYMED_HGLOBAL
            }).ToArray();
            // SHCreateStdEnumFmtEtc copies the array into a standard enumerator; a failing HRESULT
            // becomes an exception.
            Marshal.ThrowExceptionForHR(SHCreateStdEnumFmtEtc((uint)formats.Length, formats, out IEnumFORMATETC formatEnum));
            return formatEnum;
        }

        public int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink sink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection)
        {
            throw new COMException("Not supported", OLE_E_ADVISENOTSUPPORTED);
        }

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        void IDataObjectAsyncCapability.SetAsyncMode(int doOpAsync)
        {
            // Any non-zero value turns asynchronous mode on.
            _asyncMode = doOpAsync != 0;
        }

        void IDataObjectAsyncCapability.GetAsyncMode(out int isOpAsync)
        {
            isOpAsync = _asyncMode ? 1 : 0;
        }

        void IDataObjectAsyncCapability.StartOperation(IBindCtx reserved)
        {
            // StartOperation and EndOperation bracket the target's asynchronous extraction;
            // InOperation reports whether that bracket is open.
            _inOperation = true;
        }

        void IDataObjectAsyncCapability.InOperation(out int inAsyncOp)
        {
            inAsyncOp = _inOperation ? 1 : 0;
        }

        void IDataObjectAsyncCapability.EndOperation(int result, IBindCtx reserved, uint effects)
        {
            _inOperation = false;
        }

        /// <summary>
        /// Lets the drop target fetch the files on a thread of its own.
        /// </summary>
        [ComImport, Guid("3D8B0590-F691-11D2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDataObjectAsyncCapability
        {
            void SetAsyncMode(int doOpAsync);

            void GetAsyncMode(out int isOpAsync);

            void StartOperation(IBindCtx reserved);

            void InOperation(out int inAsyncOp);

            void EndOperation(int result, IBindCtx reserved, uint effects);
        }

        [ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDropSource
        {
            /// <summary>
            /// PreserveSig returns the HRESULT values directly, since the success codes
            /// DRAGDROP_S_DROP and DRAGDROP_S_CANCEL would be lost if they were turned into
            /// exceptions.
            /// </summary>
            [PreserveSig]
            int QueryContinueDrag(int escapePressed, uint keyState);

            [PreserveSig]
            int GiveFeedback(uint effect);
        }

        /// <summary>
        /// Drops when the left mouse button is released, cancels on Escape.
        /// </summary>
        private class DropSource : IDropSource
        {
            private const int DRAGDROP_S_DROP = 0x00040100;
            private const int DRAGDROP_S_CANCEL = 0x00040101;
            private const int DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
            private const uint MK_LBUTTON = 1;

            public int QueryContinueDrag(int escapePressed, uint keyState)
            {
                // Escape takes priority, so pressing it while releasing the button still cancels.
                if (escapePressed != 0)
                {
                    return DRAGDROP_S_CANCEL;
                }
                // S_OK keeps the drag going while the left button is still down.
                return (keyState & MK_LBUTTON) == 0 ? DRAGDROP_S_DROP : S_OK;
            }

            public int GiveFeedback(uint effect)
            {
                // Cursor feedback is left to OLE's default cursors.
                return DRAGDROP_S_USEDEFAULTCURSORS;
            }
        }

        [DllImport("ole32.dll")]
        private static extern int DoDragDrop(System.Runtime.InteropServices.ComTypes.IDataObject dataObject, IDropSource dropSource, int okEffects, out int effect);

        [DllImport("ole32.dll")]
        private static extern int CreateStreamOnHGlobal(IntPtr global, bool deleteOnRelease, out IntPtr stream);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

        [DllImport("shell32.dll")]
        private static extern int SHCreateStdEnumFmtEtc(uint count, FORMATETC[] formats, out IEnumFORMATETC formatEnum);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr memory);
    }
}
