// Stand-in for the host program's writer types (TORTEZA.Writer and TORTEZA.Writer.SysWriterCommon):
// the base classes, parameters and events through which the host drives a writer plug-in.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.Writer
{
	/// <summary>
	/// How a writer treats an existing output file.
	/// </summary>
	public enum Mode
	{
		Overwrite,
		Merge
	}

	/// <summary>
	/// Kind of an exported item.
	/// </summary>
	public enum ItemType
	{
		Email
	}

	/// <summary>
	/// One item that the host hands to a writer.
	/// </summary>
	public class CreateParams
	{
		public GenericMessageItem objGenericMsgItem;
	}

	/// <summary>
	/// What the writer reports of an item in its export events.
	/// </summary>
	public class ItemInfo
	{
		public string FolderPath { get; set; }
		public string ReaderID { get; set; }
		public string Subject { get; set; }
		public ItemType Type { get; set; }
		public string ExportedEntryID { get; set; }
	}

	/// <summary>
	/// Handler of the export success and failure events.
	/// </summary>
	public delegate void ExportEventHandler(ItemInfo p_objItemInfo);

	/// <summary>
	/// Handler of the drive full event.
	/// </summary>
	public delegate void DriveFullEventHandler();

	/// <summary>
	/// A writer that the host fills with folders and items and listens to.
	/// </summary>
	public abstract class IWriter
	{
		/// <summary>
		/// Raised when an item was exported.
		/// </summary>
		public event ExportEventHandler OnExportSuccess;

		/// <summary>
		/// Raised when an item could not be exported.
		/// </summary>
		public event ExportEventHandler OnExportFailure;

		/// <summary>
		/// Raised when the destination has no room left.
		/// </summary>
		public event DriveFullEventHandler OnExportDriveFull;

		/// <summary>
		/// Creates the output of a folder.
		/// </summary>
		public abstract bool AddFolder(Folder p_objFolder);

		/// <summary>
		/// Writes a batch of items into a folder.
		/// </summary>
		public abstract bool AddFolderItems(Folder p_objFolder, CreateParams[] p_objCreateParamsItem);

		/// <summary>
		/// Writes one item into a folder.
		/// </summary>
		public abstract bool AddItem(Folder p_objFolder, CreateParams p_objItems);

		/// <summary>
		/// Identifies this writer.
		/// </summary>
		public abstract Guid GetWriterID();

		/// <summary>
		/// Ends the export and frees what the writer holds.
		/// </summary>
		public abstract void Release();

		protected void RaiseOnExportSuccess(ItemInfo p_objItemInfo)
		{
			OnExportSuccess?.Invoke(p_objItemInfo);
		}

		protected void RaiseOnExportFailure(ItemInfo p_objItemInfo)
		{
			OnExportFailure?.Invoke(p_objItemInfo);
		}

		protected void RaiseOnExportDriveFull()
		{
			OnExportDriveFull?.Invoke();
		}
	}

	/// <summary>
	/// Creates writers for the host.
	/// </summary>
	public abstract class IWriterFactory
	{
		/// <summary>
		/// Creates a writer from the host's creation parameters.
		/// </summary>
		public abstract IWriter CreateInstance(SysWriterCommon.CreateWriterParams p_objCreateParam);
	}
}

namespace TORTEZA.Writer.SysWriterCommon
{
	/// <summary>
	/// The host's creation parameters of a writer.
	/// </summary>
	public class CreateWriterParams
	{
		public string p_strPath;
		public Mode objMode;
		public long SizeLimit { get; set; }
		public bool IsHtml { get; set; }
		public bool UseMboxWriterForThunderbird { get; set; }
	}

	/// <summary>
	/// Constants shared by the writers.
	/// </summary>
	public static class Constants
	{
		/// <summary>
		/// Win32 prefix that lifts the path length limit.
		/// </summary>
		public const string sUncPathPrefix = @"\\?\";
	}

	/// <summary>
	/// Win32 file calls.
	/// </summary>
	public static class NativeFileApi
	{
		public enum FileAccessFlags : uint
		{
			GENERIC_WRITE = 0x40000000
		}

		public enum FileCreationMode : uint
		{
			CREATE_ALWAYS = 2
		}

		/// <summary>
		/// Opens or creates a file through Win32.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string lpFileName, FileAccessFlags dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, FileCreationMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
	}
}
