using System;
using System.IO;
using TORTEZA.MboxWriter;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;
using Xunit;

namespace MboxWriter.Tests
{
	public class MboxWriterTests
	{
		private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "mboxtest-" + Guid.NewGuid().ToString("N"));

		[Fact]
		public void ItemRouteWritesTheMailIntoTheFoldersMbox()
		{
			IWriter objWriter = new MboxWriterFactory().CreateInstance(new CreateWriterParams { p_strPath = Path.Combine(m_strRoot, "export.mbox"), objMode = Mode.Overwrite });
			ItemInfo objExported = null;
			objWriter.OnExportSuccess += i => objExported = i;
			Folder objFolder = new Folder { m_folderPath = "\\Inbox", m_strFolderName = "Inbox" };
			objFolder.m_objFolderID.m_objMailboxId.m_strReaderID = "reader";
			Mail objMail = new Mail { SenderEmailAddress = "alice@example.com", To = "bob@example.com", Subject = "Hello", Body = "Hi Bob", ReceivedDateTime = new DateTime(2024, 3, 5, 14, 3, 7), m_objMailID = new MailID("id-1") };
			objMail.Attachments.Add(new Attachment { FileName = "notes.txt", AsArray = new byte[] { 65, 66, 67 } });

			Assert.True(objWriter.AddFolder(objFolder));
			Assert.True(objWriter.AddItem(objFolder, new CreateParams { objGenericMsgItem = objMail }));
			objWriter.Release();

			string strMbox = File.ReadAllText(Path.Combine(m_strRoot, "Inbox", "Inbox.mbox"));
			Assert.StartsWith("From alice@example.com Tue Mar 5 14:03:07 2024\r\n", strMbox);
			Assert.Contains("Subject: Hello", strMbox);
			Assert.Contains("notes.txt", strMbox);
			Assert.Equal("id-1", objExported.ExportedEntryID);
		}
	}
}
