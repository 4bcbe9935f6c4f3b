// Stand-in for the host program: loads the plug-in's factory, hands it one folder and the mail
// items read from EML files, prints the writer's events and releases it.
using System;
using System.IO;
using System.Linq;
using MimeKit;
using TORTEZA.MboxWriter;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;

namespace MboxExportExample
{
	/// <summary>
	/// Exports EML files into one mbox folder the way the host does.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] p_strArgs)
		{
			string[] strOptions = p_strArgs.Where(a => a.StartsWith("--")).ToArray();
			string[] strPaths = p_strArgs.Where(a => !a.StartsWith("--")).ToArray();
			if (strPaths.Length < 3)
			{
				Console.Error.WriteLine("usage: MboxExportExample.exe [--merge] [--thunderbird] [--eml] [--batch] <destination file> <folder path> <eml file>...");
				return 2;
			}
			bool bThunderbird = strOptions.Contains("--thunderbird");

			CreateWriterParams objParams = new CreateWriterParams();
			objParams.p_strPath = strPaths[0];
			objParams.objMode = strOptions.Contains("--merge") ? Mode.Merge : Mode.Overwrite;
			objParams.UseMboxWriterForThunderbird = bThunderbird;
			IWriter objWriter = new MboxWriterFactory().CreateInstance(objParams);
			Console.WriteLine("writer " + objWriter.GetWriterID());
			objWriter.OnExportSuccess += i => Console.WriteLine("exported: " + i.Subject + " (" + i.ExportedEntryID + ")");
			objWriter.OnExportFailure += i => Console.WriteLine("failed: " + i.Subject + " in " + i.FolderPath);
			objWriter.OnExportDriveFull += () => Console.WriteLine("drive full");

			// The host gives "\Inbox\Sub"; Thunderbird's folder directories end in ".sbd".
			string[] strParts = strPaths[1].Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			Folder objFolder = new Folder();
			objFolder.m_strFolderName = strParts.LastOrDefault();
			objFolder.m_folderPath = string.Concat(strParts.Select(s => "\\" + s + (bThunderbird ? ".sbd" : "")));
			objFolder.m_objFolderID.m_objMailboxId.m_strReaderID = "example";

			CreateParams[] objItems = strPaths.Skip(2).Select(p =>
			{
				Mail objMail = ReadMail(MimeMessage.Load(p), (int)new FileInfo(p).Length);
				if (strOptions.Contains("--eml"))
					objMail.m_strEMLFilePath = Path.GetFullPath(p);
				return new CreateParams { objGenericMsgItem = objMail };
			}).ToArray();

			// AddFolderItems creates the folder's file itself; the other way is AddFolder, then AddItem.
			if (strOptions.Contains("--batch"))
				objWriter.AddFolderItems(objFolder, objItems);
			else if (objWriter.AddFolder(objFolder))
				foreach (CreateParams objItem in objItems)
					objWriter.AddItem(objFolder, objItem);
			objWriter.Release();
			return 0;
		}

		/// <summary>
		/// Reads a message as a mail reader would: addresses, subject, date, bodies and parts.
		/// </summary>
		private static Mail ReadMail(MimeMessage p_objMessage, int p_iSize)
		{
			Mail objMail = new Mail();
			objMail.SenderEmailAddress = p_objMessage.From.Mailboxes.Select(m => m.Address).FirstOrDefault();
			objMail.To = p_objMessage.To.ToString();
			objMail.CC = p_objMessage.Cc.ToString();
			objMail.BCC = p_objMessage.Bcc.ToString();
			objMail.Subject = p_objMessage.Subject;
			objMail.ReceivedDateTime = p_objMessage.Date.LocalDateTime;
			objMail.Body = p_objMessage.TextBody;
			objMail.HTMLBody = p_objMessage.HtmlBody;
			objMail.Size = p_iSize;
			objMail.m_objMailID = new MailID(p_objMessage.MessageId);
			foreach (MimeEntity objEntity in p_objMessage.BodyParts)
			{
				Attachment objAttachment = new Attachment();
				objAttachment.FileName = objEntity.ContentDisposition?.FileName ?? objEntity.ContentType.Name;
				if (objEntity is MessagePart objMessagePart)
				{
					objAttachment.IsEmbeded = true;
					objAttachment.EmbeddedMessage = ReadMail(objMessagePart.Message, 0);
					objAttachment.FileName = objAttachment.FileName ?? objMessagePart.Message.Subject;
				}
				else if (objEntity.IsAttachment || (!(objEntity is TextPart) && !string.IsNullOrEmpty(objEntity.ContentId)))
				{
					objAttachment.Hidden = !objEntity.IsAttachment;
					using (MemoryStream objStream = new MemoryStream())
					{
						((MimePart)objEntity).Content.DecodeTo(objStream);
						objAttachment.AsArray = objStream.ToArray();
					}
				}
				else
					continue;
				objMail.Attachments.Add(objAttachment);
			}
			return objMail;
		}
	}
}
