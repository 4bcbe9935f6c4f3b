// Stand-in for the host program's message items (TORTEZA.SysMessagingItems): the folders and
// mail items that the host reads from its source and hands to a writer.
using System;
using System.Collections.Generic;

namespace TORTEZA.SysMessagingItems
{
	/// <summary>
	/// Message classes of the items.
	/// </summary>
	public enum IPMClassType
	{
		/// <summary>
		/// An email (IPM.Note).
		/// </summary>
		Note,
		StickyNote
	}

	/// <summary>
	/// Any item that the host hands on.
	/// </summary>
	public class GenericMessageItem
	{
		public IPMClassType m_objIPMClassType;
	}

	/// <summary>
	/// Identity of a mail in its source.
	/// </summary>
	public class MailID
	{
		private readonly string m_strEntryID;

		/// <summary>
		/// Creates the identity from the source's entry id.
		/// </summary>
		public MailID(string p_strEntryID)
		{
			m_strEntryID = p_strEntryID;
		}

		/// <summary>
		/// Returns the source's entry id.
		/// </summary>
		public string GetUniqueID()
		{
			return m_strEntryID;
		}
	}

	/// <summary>
	/// An email item.
	/// </summary>
	public class Mail : GenericMessageItem, IDisposable
	{
		public string Subject { get; set; }
		public string To { get; set; }
		public string CC { get; set; }
		public string BCC { get; set; }
		public string SenderEmailAddress { get; set; }
		public DateTime ReceivedDateTime { get; set; }
		public string Body { get; set; }
		public string HTMLBody { get; set; }
		public int Size { get; set; }
		public List<Attachment> Attachments { get; set; }
		public string m_strEMLFilePath;
		public MailID m_objMailID;

		/// <summary>
		/// Creates an email with no attachments.
		/// </summary>
		public Mail()
		{
			m_objIPMClassType = IPMClassType.Note;
			Attachments = new List<Attachment>();
		}

		/// <summary>
		/// Lets go of the attachments' data.
		/// </summary>
		public void Dispose()
		{
			Attachments.Clear();
		}
	}

	/// <summary>
	/// An attachment of a mail: a file, an inline (hidden) part or an attached message.
	/// </summary>
	public class Attachment
	{
		public string FileName { get; set; }
		public byte[] AsArray { get; set; }
		public bool Hidden { get; set; }
		public bool IsEmbeded { get; set; }
		public GenericMessageItem EmbeddedMessage { get; set; }
	}

	/// <summary>
	/// The id of the mailbox that a folder was read from.
	/// </summary>
	public class MailboxID
	{
		public string m_strReaderID;
	}

	/// <summary>
	/// The id of a folder.
	/// </summary>
	public class FolderID
	{
		public MailboxID m_objMailboxId = new MailboxID();
	}

	/// <summary>
	/// A folder of the source, its path backslash separated.
	/// </summary>
	public class Folder
	{
		public string m_folderPath;
		public string m_strFolderName;
		public FolderID m_objFolderID = new FolderID();
	}
}
