// Stand-in for the host program's message helper (TORTEZA.MessagingHelper): turns a mail item
// back into an EML file, through the Chilkat.Email stand-in.
using System.IO;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.MessagingHelper
{
	/// <summary>
	/// Converts mail items.
	/// </summary>
	public class MailManipulator
	{
		/// <summary>
		/// Writes the mail as an EML file at p_strEmlPath. Its attachment files pass through
		/// p_strTempFolder, which is created when missing.
		/// </summary>
		public void convertEmailItemToEml(ref Mail p_objMail, string p_strEmlPath, string p_strTempFolder)
		{
			Directory.CreateDirectory(p_strTempFolder);
			using (Chilkat.Email objEmail = new Chilkat.Email())
			{
				objEmail.FromAddress = p_objMail.SenderEmailAddress;
				if (!string.IsNullOrEmpty(p_objMail.To))
					objEmail.AddMultipleTo(p_objMail.To);
				if (!string.IsNullOrEmpty(p_objMail.CC))
					objEmail.AddMultipleCC(p_objMail.CC);
				if (!string.IsNullOrEmpty(p_objMail.BCC))
					objEmail.AddMultipleBcc(p_objMail.BCC);
				objEmail.Subject = p_objMail.Subject;
				objEmail.EmailDate = p_objMail.ReceivedDateTime;
				objEmail.Body = p_objMail.Body;
				if (!string.IsNullOrEmpty(p_objMail.HTMLBody))
					objEmail.SetHtmlBody(p_objMail.HTMLBody);
				foreach (Attachment objAttachment in p_objMail.Attachments)
				{
					if (objAttachment.AsArray == null)
						continue;
					string strPath = Path.Combine(p_strTempFolder, Path.GetFileName(objAttachment.FileName));
					File.WriteAllBytes(strPath, objAttachment.AsArray);
					objEmail.AddFileAttachment(strPath);
					File.Delete(strPath);
				}
				File.WriteAllText(p_strEmlPath, objEmail.GetMime());
			}
		}
	}
}
