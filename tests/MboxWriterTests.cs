/*
 * Each test gets a writer from MboxWriterFactory aimed at a fresh temp root, records its success
 * and failure events as strings, and reads the resulting mbox files back as text. Most tests
 * follow one path: CreateWriter, CreateFolder and CreateMail build the inputs, and Export calls
 * AddFolder, then AddItem for each item, then Release. Only after that does Read inspect the
 * files. xUnit builds a new class instance per test, so m_strRoot and m_objEvents are never
 * shared, and Dispose deletes the root afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TORTEZA.MboxWriter;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;
using Xunit;

namespace MboxWriter.Tests
{
	public class MboxWriterTests : IDisposable
	{
		/// <summary>
		/// A unique folder per instance keeps parallel tests from touching each other's files.
		/// Tests read per-folder files under this root, not the export.mbox named in CreateWriter.
		/// </summary>
		private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "mboxtest-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Entries take the form "success &lt;subject&gt; &lt;entry id&gt;" or "failure
		/// &lt;subject&gt;", in the order the events were raised, so tests can compare the whole
		/// sequence.
		/// </summary>
		private readonly List<string> m_objEvents = new List<string>();

		public void Dispose()
		{
			// A test that fails before anything is written leaves no root, and Directory.Delete
			// would throw on a missing folder.
			if (Directory.Exists(m_strRoot))
				Directory.Delete(m_strRoot, true);
		}

		private IWriter CreateWriter(Mode p_objMode = Mode.Overwrite, bool p_bThunderbird = false)
		{
			// Only the path, mode and Thunderbird flag are set; SizeLimit and IsHtml keep their
			// defaults.
			IWriter objWriter = new MboxWriterFactory().CreateInstance(new CreateWriterParams { p_strPath = Path.Combine(m_strRoot, "export.mbox"), objMode = p_objMode, UseMboxWriterForThunderbird = p_bThunderbird });
			objWriter.OnExportSuccess += i => m_objEvents.Add("success " + i.Subject + " " + i.ExportedEntryID);
			objWriter.OnExportFailure += i => m_objEvents.Add("failure " + i.Subject);
			return objWriter;
		}

		private static Folder CreateFolder(string p_strPath, string p_strName)
		{
			Folder objFolder = new Folder { m_folderPath = p_strPath, m_strFolderName = p_strName };
			objFolder.m_objFolderID.m_objMailboxId.m_strReaderID = "reader";
			return objFolder;
		}

		private static Mail CreateMail(string p_strSubject)
		{
			// The fixed date, 5 March 2024 at 14:03:07, falls on a Tuesday. That yields the
			// asserted "Tue Mar 5 14:03:07 2024", and the "id-" entry id makes events checkable.
			return new Mail { SenderEmailAddress = "alice@example.com", To = "bob@example.com", Subject = p_strSubject, Body = "Body of " + p_strSubject, ReceivedDateTime = new DateTime(2024, 3, 5, 14, 3, 7), m_objMailID = new MailID("id-" + p_strSubject) };
		}

		private static void Export(IWriter p_objWriter, Folder p_objFolder, params GenericMessageItem[] p_objItems)
		{
			Assert.True(p_objWriter.AddFolder(p_objFolder));
			foreach (GenericMessageItem objItem in p_objItems)
				Assert.True(p_objWriter.AddItem(p_objFolder, new CreateParams { objGenericMsgItem = objItem }));
			p_objWriter.Release();
		}

		private string Read(params string[] p_strParts)
		{
			return File.ReadAllText(Path.Combine(m_strRoot, Path.Combine(p_strParts)));
		}

		[Fact]
		public void ItemRouteWritesTheMailIntoTheFoldersMbox()
		{
			Mail objMail = CreateMail("Hello");
			objMail.CC = "carol@example.com";
			objMail.Attachments.Add(new Attachment { FileName = "notes.txt", AsArray = new byte[] { 65, 66, 67 } });

			Export(CreateWriter(), CreateFolder("\\Inbox", "Inbox"), objMail);

			string strMbox = Read("Inbox", "Inbox.mbox");
			// The separator line is "From", the sender, then the date with an unpadded day, ended
			// by CRLF.
			Assert.StartsWith("From alice@example.com Tue Mar 5 14:03:07 2024\r\n", strMbox);
			Assert.Contains("\r\nFrom: alice@example.com\r\n", strMbox);
			Assert.Contains("\r\nTo: bob@example.com\r\n", strMbox);
			Assert.Contains("\r\nSubject: Hello\r\n", strMbox);
			Assert.Contains("filename=notes.txt", strMbox);
			Assert.Equal(new[] { "success Hello id-Hello" }, m_objEvents);
			// The attachment work folder must be gone once Release returns.
			Assert.False(Directory.Exists(Path.Combine(m_strRoot, "TempAttachments")));
		}

		[Fact]
		public void ItemGoesToItsOwnFolderAfterAnotherFolderIsAdded()
		{
			IWriter objWriter = CreateWriter();
			Folder objInbox = CreateFolder("\\Inbox", "Inbox");
			Assert.True(objWriter.AddFolder(objInbox));
			Assert.True(objWriter.AddFolder(CreateFolder("\\Sent", "Sent")));

			// Adding Sent after Inbox must not redirect this item; Sent's file still exists but
			// stays empty.
			Assert.True(objWriter.AddItem(objInbox, new CreateParams { objGenericMsgItem = CreateMail("Hello") }));
			objWriter.Release();

			Assert.Contains("Subject: Hello", Read("Inbox", "Inbox.mbox"));
			Assert.Equal("", Read("Sent", "Sent.mbox"));
		}

		[Fact]
		public void InlineImageReferencePointsAtItsPart()
		{
			Mail objMail = CreateMail("Logo");
			objMail.HTMLBody = "<p><img src=\"cid:logo.png@01\"></p>";
			objMail.Attachments.Add(new Attachment { FileName = "logo.png", AsArray = new byte[] { 1, 2, 3 }, Hidden = true });

			Export(CreateWriter(), CreateFolder("\\Inbox", "Inbox"), objMail);

			string strMbox = Read("Inbox", "Inbox.mbox");
			// The cid reference is taken from the written HTML rather than assumed, so the test
			// holds even if the writer rewrites it. On no match, group 1 is "", and the check then
			// looks for "Content-Id: <>".
			string strReference = Regex.Match(strMbox, "src=\"cid:([^\"]+)\"").Groups[1].Value;
			Assert.Contains("Content-Id: <" + strReference + ">", strMbox);
		}

		[Fact]
		public void EmlRouteCarriesTheListedAttachmentsInstead()
		{
			Directory.CreateDirectory(m_strRoot);
			string strEml = Path.Combine(m_strRoot, "source.eml");
			// This EML has its own attachment own.txt and "<br />" markup. The asserts expect the
			// item's listed attachments to replace the EML's own, the embedded mail to travel as
			// earlier.eml, and the HTML to come out as "<br>".
			File.WriteAllText(strEml, "From: alice@example.com\r\nSubject: Eml\r\nDate: Tue, 05 Mar 2024 14:03:07 +0000\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/html\r\n\r\n<p>a<br />b</p>\r\n--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=own.txt\r\n\r\nown\r\n--b--\r\n");
			Mail objMail = CreateMail("Eml");
			objMail.m_strEMLFilePath = strEml;
			objMail.Attachments.Add(new Attachment { FileName = "listed.txt", AsArray = new byte[] { 65 } });
			objMail.Attachments.Add(new Attachment { FileName = "earlier", IsEmbeded = true, EmbeddedMessage = CreateMail("Earlier") });

			Export(CreateWriter(), CreateFolder("\\Inbox", "Inbox"), objMail);

			string strMbox = Read("Inbox", "Inbox.mbox");
			Assert.Contains("filename=listed.txt", strMbox);
			Assert.Contains("filename=earlier.eml", strMbox);
			Assert.Contains("Subject: Earlier", strMbox);
			Assert.DoesNotContain("own.txt", strMbox);
			Assert.Contains("<p>a<br>b</p>", strMbox);
		}

		[Fact]
		public void AddFolderItemsWritesAllItemsInOrder()
		{
			IWriter objWriter = CreateWriter();
			CreateParams[] objItems = { new CreateParams { objGenericMsgItem = CreateMail("A") }, new CreateParams { objGenericMsgItem = CreateMail("B") }, new CreateParams { objGenericMsgItem = CreateMail("C") } };

			Assert.True(objWriter.AddFolderItems(CreateFolder("\\Inbox", "Inbox"), objItems));
			objWriter.Release();

			// (?s) lets "." span line ends, so the pattern checks the order A, B, C across the
			// whole file.
			Assert.Matches("(?s)Subject: A.*Subject: B.*Subject: C", Read("Inbox", "Inbox.mbox"));
			Assert.Equal(3, m_objEvents.Count);
		}

		[Fact]
		public void MergeAppendsToAnExistingMboxAndOverwriteReplacesIt()
		{
			// This old content ends in LF-only line breaks; Merge must keep it unchanged at the
			// start of the file.
			string strOld = "From old@example.com Mon Mar 4 08:00:00 2024\r\nSubject: Old\r\n\r\nold\n\n";
			Directory.CreateDirectory(Path.Combine(m_strRoot, "Inbox"));
			File.WriteAllText(Path.Combine(m_strRoot, "Inbox", "Inbox.mbox"), strOld);

			Export(CreateWriter(Mode.Merge), CreateFolder("\\Inbox", "Inbox"), CreateMail("New"));

			string strMbox = Read("Inbox", "Inbox.mbox");
			Assert.StartsWith(strOld + "From alice@example.com", strMbox);
			Assert.Contains("Subject: New", strMbox);

			Export(CreateWriter(Mode.Overwrite), CreateFolder("\\Inbox", "Inbox"), CreateMail("Again"));

			strMbox = Read("Inbox", "Inbox.mbox");
			Assert.StartsWith("From alice@example.com", strMbox);
			// Multiline makes "^" match at every line start, so exactly one separator line proves
			// the old message is gone.
			Assert.Single(Regex.Matches(strMbox, "^From ", RegexOptions.Multiline));
		}

		[Fact]
		public void ThunderbirdLayoutPutsTheFileBesideTheFolderDirectory()
		{
			// One writer serves both Export calls, so it must stay usable after Release.
			IWriter objWriter = CreateWriter(Mode.Overwrite, true);
			Export(objWriter, CreateFolder("\\Inbox.sbd", "Inbox"), CreateMail("Top"));
			Export(objWriter, CreateFolder("\\Inbox.sbd\\Sub.sbd", "Sub"), CreateMail("Nested"));

			// With the Thunderbird layout, "\Inbox.sbd" gives a file "Inbox" at the root with no
			// extension, and the nested folder gives "Inbox.sbd\Sub".
			Assert.Contains("Subject: Top", Read("Inbox"));
			Assert.Contains("Subject: Nested", Read("Inbox.sbd", "Sub"));
			Assert.True(Directory.Exists(Path.Combine(m_strRoot, "Inbox.sbd", "Sub.sbd")));
		}

		[Fact]
		public void FolderNamesTakeTheFallbackOrAreCut()
		{
			IWriter objWriter = CreateWriter();
			Export(objWriter, CreateFolder("\\Empty", ""), CreateMail("Empty"));
			Export(objWriter, CreateFolder("\\Long", new string('x', 70)), CreateMail("Long"));

			// An empty name gets a fixed fallback file name. A 70-character name is cut to 20
			// characters plus "~".
			Assert.Contains("Subject: Empty", Read("Empty", "MBOX_04(3nsD20sl.mbox"));
			Assert.Contains("Subject: Long", Read("Long", new string('x', 20) + "~.mbox"));

			// The path has one 250-character segment, yet the file is expected under a directory
			// named after the folder name.
			Export(objWriter, CreateFolder("\\" + new string('d', 250), "Deep"), CreateMail("Deep"));
			Assert.Contains("Subject: Deep", Read("Deep", "Deep.mbox"));
		}

		[Fact]
		public void SenderWithoutAtGivesNoFromHeaderAndOtherItemsAreSkipped()
		{
			Mail objMail = CreateMail("NoAt");
			objMail.SenderEmailAddress = "alice";

			// The sticky note must still make AddItem return true, because Export asserts it, yet
			// it adds no event and no second separator line.
			Export(CreateWriter(), CreateFolder("\\Inbox", "Inbox"), objMail, new GenericMessageItem { m_objIPMClassType = IPMClassType.StickyNote });

			string strMbox = Read("Inbox", "Inbox.mbox");
			Assert.DoesNotContain("\r\nFrom:", strMbox);
			Assert.Single(Regex.Matches(strMbox, "^From ", RegexOptions.Multiline));
			Assert.Equal(new[] { "success NoAt id-NoAt" }, m_objEvents);
		}

		[Fact]
		public void NullFolderFailsAndWritersHaveTheirOwnIds()
		{
			IWriter objWriter = CreateWriter();

			Assert.False(objWriter.AddFolder(null));
			// Two writers from the same factory must report different ids.
			Assert.NotEqual(objWriter.GetWriterID(), CreateWriter().GetWriterID());
		}

		[Fact]
		public void UnreadableEmlIsLoggedAsAFailure()
		{
			// The log is shared in the temp folder, so its prior length is kept and only text
			// appended by this test is checked.
			string strLog = Path.Combine(Path.GetTempPath(), "MboxWriterErrors.log");
			long lLength = File.Exists(strLog) ? new FileInfo(strLog).Length : 0;
			Mail objMail = CreateMail("Missing");
			objMail.m_strEMLFilePath = Path.Combine(m_strRoot, "missing.eml");

			Export(CreateWriter(), CreateFolder("\\Inbox", "Inbox"), objMail);

			// The missing EML must leave a log entry naming addEMLFromPath and raise a failure
			// event instead of a success.
			Assert.Contains("addEMLFromPath", File.ReadAllText(strLog).Substring((int)lLength));
			Assert.Equal(new[] { "failure Missing" }, m_objEvents);
		}
	}
}
