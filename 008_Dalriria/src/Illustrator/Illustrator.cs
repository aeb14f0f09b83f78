/*
 * Declares COM interop types: an export-format enumeration and a late-bound IDispatch document
 * interface with a name getter and an Export call taking a target path, a format and optional
 * options.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Illustrator {
	[TypeIdentifier("b034babe-6480-4410-9527-7d0bcc9e0a40", "Illustrator.AiExportType")]
	public enum AiExportType {
		/// <summary>
		/// Later members count up from 1, so aiPhotoshop is 2 and aiWOSVG is 10; reordering or
		/// inserting members changes the number passed to Export.
		/// </summary>
		aiJPEG = 1,
		aiPhotoshop,
		aiSVG,
		aiPNG8,
		aiPNG24,
		aiGIF,
		aiFlash,
		aiAutoCAD,
		aiTIFF,
		aiWOSVG
	}

	[ComImport]
	[TypeIdentifier]
	[Guid("95CD20AB-AD72-11D3-B086-0010A4F5C335")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Document {
		[DispId(1886282093)]
		string Name {
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1886282093)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1162112867)]
		void Export([In][MarshalAs(UnmanagedType.BStr)] string ExportFile, [In] AiExportType ExportFormat, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Options);
	}
}
