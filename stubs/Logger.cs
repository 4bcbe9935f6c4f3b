// Stand-in for the host program's error logger: appends dated lines to MboxWriterErrors.log.
using System;
using System.IO;

namespace Logger
{
	/// <summary>
	/// Appends error lines to the file MboxWriterErrors.log in a folder.
	/// </summary>
	public class ExceptionLogger
	{
		/// <summary>
		/// Creates the log folder when it is missing.
		/// </summary>
		public ExceptionLogger(string p_strFolder)
		{
			Directory.CreateDirectory(p_strFolder);
		}

		/// <summary>
		/// Appends "date where: message" to the folder's error log.
		/// </summary>
		public void LogError(string p_strFolder, string p_strWhere, string p_strMessage)
		{
			File.AppendAllText(Path.Combine(p_strFolder, "MboxWriterErrors.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + p_strWhere + ": " + p_strMessage + Environment.NewLine);
		}
	}
}
