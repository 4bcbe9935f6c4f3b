// Stand-in for Chilkat's Email class, which is not served here: the members that the writer
// calls, handed on to MimeKit. Headers live in a MimeMessage, bodies and parts in a BodyBuilder,
// and GetMime joins the two.
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace Chilkat
{
	/// <summary>
	/// An email message that can be loaded, changed and written as MIME text.
	/// </summary>
	public class Email : IDisposable
	{
		private MimeMessage m_objMessage = new MimeMessage();
		private BodyBuilder m_objBuilder = new BodyBuilder();

		/// <summary>
		/// Why the last LoadEml failed.
		/// </summary>
		public string LastErrorText { get; private set; }

		/// <summary>
		/// The Subject header.
		/// </summary>
		public string Subject
		{
			get { return m_objMessage.Subject; }
			set { m_objMessage.Subject = value; }
		}

		/// <summary>
		/// The address of the From mailbox. An empty value leaves no From.
		/// </summary>
		public string FromAddress
		{
			get { return m_objMessage.From.Mailboxes.Select(m => m.Address).FirstOrDefault(); }
			set
			{
				m_objMessage.Headers.Remove(HeaderId.From);
				if (!string.IsNullOrEmpty(value))
					m_objMessage.From.Add(new MailboxAddress("", value));
			}
		}

		/// <summary>
		/// The Date header, in UTC.
		/// </summary>
		public DateTime EmailDate
		{
			get { return m_objMessage.Date.UtcDateTime; }
			set { m_objMessage.Date = new DateTimeOffset(value); }
		}

		/// <summary>
		/// The Date header, in local time.
		/// </summary>
		public DateTime LocalDate
		{
			get { return m_objMessage.Date.LocalDateTime; }
			set { m_objMessage.Date = new DateTimeOffset(value); }
		}

		/// <summary>
		/// The plain text body, "" when there is none.
		/// </summary>
		public string Body
		{
			get { return m_objBuilder.TextBody ?? ""; }
			set { m_objBuilder.TextBody = value; }
		}

		/// <summary>
		/// Loads an EML file: its headers, bodies, inline parts and attachments.
		/// </summary>
		public bool LoadEml(string p_strPath)
		{
			try
			{
				MimeMessage objMessage = MimeMessage.Load(p_strPath);
				m_objMessage = objMessage;
				m_objBuilder = new BodyBuilder();
				m_objBuilder.TextBody = objMessage.TextBody;
				m_objBuilder.HtmlBody = objMessage.HtmlBody;
				foreach (MimeEntity objPart in objMessage.BodyParts)
				{
					if (objPart.IsAttachment)
						m_objBuilder.Attachments.Add(objPart);
					else if (!(objPart is TextPart))
						m_objBuilder.LinkedResources.Add(objPart);
				}
				return true;
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Adds the addresses of a comma-separated list to To.
		/// </summary>
		public void AddMultipleTo(string p_strList)
		{
			m_objMessage.To.AddRange(InternetAddressList.Parse(p_strList));
		}

		/// <summary>
		/// Adds the addresses of a comma-separated list to CC.
		/// </summary>
		public void AddMultipleCC(string p_strList)
		{
			m_objMessage.Cc.AddRange(InternetAddressList.Parse(p_strList));
		}

		/// <summary>
		/// Adds the addresses of a comma-separated list to BCC.
		/// </summary>
		public void AddMultipleBcc(string p_strList)
		{
			m_objMessage.Bcc.AddRange(InternetAddressList.Parse(p_strList));
		}

		/// <summary>
		/// Whether the message has an HTML body.
		/// </summary>
		public bool HasHtmlBody()
		{
			return m_objBuilder.HtmlBody != null;
		}

		/// <summary>
		/// The HTML body.
		/// </summary>
		public string GetHtmlBody()
		{
			return m_objBuilder.HtmlBody;
		}

		/// <summary>
		/// Sets the HTML body.
		/// </summary>
		public void SetHtmlBody(string p_strHtml)
		{
			m_objBuilder.HtmlBody = p_strHtml;
		}

		/// <summary>
		/// Attaches a file. Its bytes are read at once, so the file may go right after.
		/// </summary>
		public void AddFileAttachment(string p_strPath)
		{
			m_objBuilder.Attachments.Add(p_strPath, File.ReadAllBytes(p_strPath));
		}

		/// <summary>
		/// Adds a file as an inline part of the HTML body and returns its Content-ID.
		/// </summary>
		public string AddRelatedFile(string p_strPath)
		{
			MimeEntity objPart = m_objBuilder.LinkedResources.Add(p_strPath, File.ReadAllBytes(p_strPath));
			objPart.ContentId = MimeUtils.GenerateMessageId();
			return objPart.ContentId;
		}

		/// <summary>
		/// Removes the attachments, keeping the headers, bodies and inline parts.
		/// </summary>
		public void DropAttachments()
		{
			m_objBuilder.Attachments.Clear();
		}

		/// <summary>
		/// The whole message as MIME text with CRLF line ends.
		/// </summary>
		public string GetMime()
		{
			m_objMessage.Body = m_objBuilder.ToMessageBody();
			FormatOptions objOptions = FormatOptions.Default.Clone();
			objOptions.NewLineFormat = NewLineFormat.Dos;
			using (MemoryStream objStream = new MemoryStream())
			{
				m_objMessage.WriteTo(objOptions, objStream);
				return Encoding.UTF8.GetString(objStream.ToArray());
			}
		}

		/// <summary>
		/// Frees the message.
		/// </summary>
		public void Dispose()
		{
			m_objMessage.Dispose();
		}
	}
}
