/*
 * Writes mail items into mbox files, one file per folder, under the directory that holds the
 * configured output path. AddFolder and AddItem turn a folder's path and name into a destination
 * directory and mbox file path, then open that file through one of the two createMboxFile
 * overloads. AddItem renders each Note item as a "From " separator line followed by its MIME text,
 * built with Chilkat Email either from an EML file on disk or from the item's fields and
 * attachments. The fileStream and binaryWriter fields are shared by every method: opening one file
 * closes a stream left open on another, and AddItem closes both after each item. Outcomes are
 * reported through the base class's success, failure and drive-full raise methods, and most errors
 * are logged to the temp directory rather than thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using Logger;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using TORTEZA.Writer.SysWriterCommon;
using Chilkat;

namespace MboxExport
{
    internal class MboxFileWriter : TORTEZA.MboxWriter.MboxWriter
    {
        /// <summary>
        /// Directory part of the creation path. Every destination folder, the TempAttachments
        /// scratch directory and the disk-space check are rooted here.
        /// </summary>
        string strRootFolder;
        private long maxSize;
        Boolean IsInHtml;
        ExceptionLogger objLog;
        Hashtable htFolderStructure;
        /// <summary>
        /// A new Guid per instance, handed out by GetWriterID. It stays Guid.Empty if the
        /// constructor's try fails before it is assigned.
        /// </summary>
        private Guid WriterID;
        /// <summary>
        /// Overwrite or Merge. It is read only by the first createMboxFile overload, to choose
        /// between truncating and appending.
        /// </summary>
        private Mode m_WriterMode;
        /// <summary>
        /// The one mbox file open at a time, written through binaryWriter. Both are null when no
        /// file is open, and the createMboxFile overloads test for that.
        /// </summary>
        internal FileStream fileStream;
        internal BinaryWriter binaryWriter;
        /// <summary>
        /// When true, mbox files get no extension and sit beside the folder directories rather than
        /// inside them.
        /// </summary>
        private bool UseMboxWriterForThunderbird;
        /// <summary>
        /// Set by the space check and read by AddItem, which clears it again after every Note item.
        /// </summary>
        private bool isDiskFull;

        /// <summary>
        /// The constructor of the class,initializes an instance of this class
        /// </summary>
        /// <param name="p_objCreateParam"></param>
        public MboxFileWriter(TORTEZA.Writer.SysWriterCommon.CreateWriterParams p_objCreateParam)
        {
            // Defaults and the logger are set before the try, so a failure while reading the
            // parameters still leaves a writer whose fields are usable and whose catch can log.
            strRootFolder = string.Empty;
            maxSize = 0;
            IsInHtml = false;
            objLog = new ExceptionLogger(Path.GetTempPath());
            htFolderStructure = new Hashtable();
            UseMboxWriterForThunderbird = false;
            try
            {
                // For example, "D:\Out\export.mbox" gives the root "D:\Out".
                strRootFolder = Path.GetDirectoryName(p_objCreateParam.p_strPath);
                m_WriterMode = p_objCreateParam.objMode;
                maxSize = p_objCreateParam.SizeLimit;
                IsInHtml = p_objCreateParam.IsHtml;

                this.WriterID = Guid.NewGuid();
                UseMboxWriterForThunderbird = p_objCreateParam.UseMboxWriterForThunderbird;
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - Constructor", ex.Message);
            }
        }

        //Create MBOX file
        private void createMboxFile(string p_FilePath)
        {
            // Opens p_FilePath for writing according to m_WriterMode and replaces both shared
            // fields.
            try
            {
                // A stream still open on another folder's file is closed before it is replaced.
                SaveMBox();
                // Overwrite uses FileMode.Create, which truncates an existing file, while Merge
                // appends and opens write-only.
                if (m_WriterMode == Mode.Overwrite)
                    fileStream = new FileStream(p_FilePath, System.IO.FileMode.Create);
                if (m_WriterMode == Mode.Merge)
                    fileStream = new FileStream(p_FilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                binaryWriter = new BinaryWriter(fileStream);
            }
            catch (Exception)
            {
                // Reached when the managed open throws. The path gets Constants.sUncPathPrefix and
                // is opened through the native CreateFile with share mode 0 and CREATE_ALWAYS,
                // which replaces any existing file in either mode.
                try
                {
                    string sFileName = Constants.sUncPathPrefix + p_FilePath;

                    // try opening the file without the lock
                    SafeFileHandle _file = NativeFileApi.CreateFile(sFileName, NativeFileApi.FileAccessFlags.GENERIC_WRITE, 0, IntPtr.Zero, NativeFileApi.FileCreationMode.CREATE_ALWAYS, 0, IntPtr.Zero);
                    int lastErr = Marshal.GetLastWin32Error();
                    // An invalid handle is only logged. fileStream stays closed and binaryWriter keeps
                    // its previous value, so later writes fail inside their own catch blocks.
                    if (_file.IsInvalid)
                    {
                        objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - createMboxFile(string p_FilePath)", "Need to check scenario.");
                    }
                    else
                    {
                        // Both modes wrap the native handle the same way, because CREATE_ALWAYS
                        // has already decided how the file is opened.
                        if (m_WriterMode == Mode.Overwrite)
                            fileStream = new FileStream(_file, FileAccess.Write);
                        if (m_WriterMode == Mode.Merge)
                            fileStream = new FileStream(_file, FileAccess.Write);
                        binaryWriter = new BinaryWriter(fileStream);
                    }
                }
                catch (Exception exception)
                {
                    objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - createMboxFile(string p_FilePath)", exception.Message);
                }
            }
        }

        /// <summary>
        /// This method is to add folders to Mbox files
        /// </summary>
        /// <param name="p_objFolder"></param>
        /// <returns></returns>
        public override bool AddFolder(Folder p_objFolder)
        {
            // Returns true once a non-null folder has had its directory and mbox file prepared.
            // Open errors are logged inside createMboxFile and do not change the result.
            bool status = false;
            string strMboxPath= string.Empty;
            try
            {
                if (p_objFolder != null)
                {
                    // Leading backslashes are trimmed so the join does not double the separator.
                    // Root "D:\Out" with m_folderPath "\Inbox\Sub" gives "D:\Out\Inbox\Sub".
                    string strDestinationFolder = strRootFolder + Path.DirectorySeparatorChar  + p_objFolder.m_folderPath.TrimStart(new char[] { '\\' });

                    // The name is made safe for the file system first, and an empty name is
                    // replaced by a fixed placeholder, so the name is never empty after this step.
                    if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        p_objFolder.m_strFolderName = ValidateName(p_objFolder.m_strFolderName);
                    else
                        p_objFolder.m_strFolderName = "MBOX_04(3nsD20sl";

                    // For a destination longer than 258 characters, a name over 64 characters is
                    // cut to its first 20 plus "~", and the folder moves directly under the root.
                    // A long path whose name has 64 characters or fewer keeps its full path.
                    if (strDestinationFolder.Length > 258)
                    {
                        if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        {
                            if (p_objFolder.m_strFolderName.Length > 64)
                            {
                                p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, 20) + "~";
                                strDestinationFolder = strRootFolder + "\\" + p_objFolder.m_strFolderName;
                            }
                        }
                        else
                            strDestinationFolder = strRootFolder + "\\" + "MBOX_05)-;'4'";
                    }

                    // A failure to create the directory is only logged, and the mbox file open
                    // below is still attempted.
                    try
                    {
                        if (!Directory.Exists(strDestinationFolder))
                            Directory.CreateDirectory(strDestinationFolder);
                    }
                    catch (Exception ex)
                    {
                        objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - AddFolder()", ex.Message);
                    }
                    // Applies the same cut when the path was short. A 70-character name becomes
                    // its first 20 characters plus "~", which is 21 characters in all.
                    if (p_objFolder.m_strFolderName.Length > 64)
                    {
                        p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, 20) + "~";
                    }
                    strMboxPath = string.Empty;
                    // Thunderbird layout: the mbox file has no extension and sits in the parent of
                    // the folder directory. "D:\Out\Inbox\Sub" with name "Sub" gives
                    // "D:\Out\Inbox\Sub" as a file beside its siblings.
                    if (this.UseMboxWriterForThunderbird)
                    {
                        // Drops the last path segment so the extensionless file is created in the
                        // parent directory.
                        strDestinationFolder=strDestinationFolder.Substring(0, strDestinationFolder.LastIndexOfAny(new char[] { '\\', Path.DirectorySeparatorChar }));

                        strMboxPath = strDestinationFolder.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName;//Dir Structure
                    }
                    else
                        strMboxPath = strDestinationFolder.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName + ".mbox";//File Structure

                    // An existing file goes through the append overload, which reuses an open
                    // stream, unless Overwrite replaces it. A new file goes through the
                    // mode-dependent overload.
                    if (!File.Exists(strMboxPath) || m_WriterMode == Mode.Overwrite)
                        createMboxFile(strMboxPath);
                    else
                        createMboxFile(strMboxPath, true);
                    // Set after createMboxFile returns, whether or not the open succeeded.
                    status = true;
                }
                else
                    status = false;
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - AddFolder()", ex.Message);
            }
            return status;
        }

        /// <summary>
        /// This method provides capability to create items along with folder
        /// </summary>
        /// <param name="p_objFolder"></param>
        /// <param name="p_objCreateParamsItem"></param>
        /// <returns></returns>
        public override bool AddFolderItems(Folder p_objFolder, CreateParams[] p_objCreateParamsItem)
        {
            // Returns only the result of the last AddItem call. An empty array gives false, and a
            // null array throws inside the try, is logged, and gives false.
            bool result = false;
            try
            {
       
                if (p_objFolder != null)
                {
                    // This path uses only the root and the folder name, without m_folderPath or
                    // name sanitising. AddItem then recomputes its own path for each item and
                    // opens that file itself.
                    string strMboxPath = strRootFolder + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName + ".mbox";
                    if (!File.Exists(strMboxPath))
                        createMboxFile(strMboxPath);
                }
                foreach (CreateParams o in p_objCreateParamsItem)
                {
                    
                    result = AddItem(p_objFolder, o);

                }
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - AddFolderItems", ex.Message);
            }
            return result;
        }
        /// <summary>
        /// THIS METHOD is to check the disk space.
        /// </summary>
        /// <param name="DestinationFolderPath"></param>
        /// <param name="f_SizeOfOBJ"></param>
        public void checkIfMinimumSpaceAvailableAtDestination(string DestinationFolderPath, int f_SizeOfOBJ)
        {
            // Compares the drive's free bytes with the item size. With 500 bytes free and a
            // 1024-byte item, it raises the drive-full event and sets the flag.
            try
            {
                //Action needs to be taken if it is less than minimum
                int sizeNeedToExport = f_SizeOfOBJ;

                string driveletterTPST = null;
                DriveInfo drive = null;

                // With an empty path the root stays null, and the DriveInfo constructor throws.
                // That is logged, and the flag is left unchanged.
                if (!string.IsNullOrEmpty(DestinationFolderPath))
                {
                    // "D:\Out" gives "D:\".
                    driveletterTPST = Path.GetPathRoot(DestinationFolderPath);
                }

                drive = new DriveInfo(driveletterTPST);

                if (drive.AvailableFreeSpace < sizeNeedToExport)
                {
                    RaiseOnExportDriveFull();
                    SetDiskFull(true);
                }
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - checkIfMinimumSpaceAvailableAtDestination", ex.Message);
            }
        }
        /// <summary>
        /// This method is used to add items to file in MBOX format
        /// </summary>
        /// <param name="p_objFolder"></param>
        /// <param name="p_objItems"></param>
        /// <returns></returns>
        public override bool AddItem(Folder p_objFolder, CreateParams p_objItems)
        {
            // Returns true whenever no exception escapes, even when the item failed or was
            // skipped. The per-item outcome is reported through the success or failure raise
            // instead.
            bool bItemAdded = false;
            TORTEZA.SysMessagingItems.Mail mail = null;
            ItemInfo itemInFo = new ItemInfo();
            GenericMessageItem pst_obj = p_objItems.objGenericMsgItem;
            string destMboxFullPath = string.Empty;
            try
            {
                if (p_objFolder!=null)
                {
                    // Unlike AddFolder, the folder path is passed through RemoveInvalidChar, so
                    // each segment is cleaned and empty segments are dropped.
                    string strFolder = strRootFolder + Path.DirectorySeparatorChar + RemoveInvalidChar(p_objFolder.m_folderPath).TrimStart(new char[] { '\\' });

                    if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        p_objFolder.m_strFolderName = ValidateName(p_objFolder.m_strFolderName);
                    else
                        p_objFolder.m_strFolderName = "MBOX_04(3nsD20sl";

                    // The threshold here is 248. On a long path the name is cut to at most 20
                    // characters with no "~", and the folder is placed directly under the root.
                    if (strFolder.Length > 248)
                    {
                        if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        {
                            p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, Math.Min(20, p_objFolder.m_strFolderName.Length));
                            strFolder = strRootFolder + "\\" + p_objFolder.m_strFolderName;
                        }
                        else
                            strFolder = strRootFolder + "\\" + "MBOX_07DJ3'4'3j9m";
                    }

                    // Directory creation errors are ignored here without logging.
                    try
                    {
                        if (!Directory.Exists(strFolder))
                            Directory.CreateDirectory(strFolder);
                    }
                    catch (Exception)
                    {
                    }
                    // Only names from the short-path case can still be over 64 characters at this
                    // point, since the long-path case has already cut them to 20.
                    if (p_objFolder.m_strFolderName.Length > 64)
                    {
                        p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, 20) + "~";
                    }
                    destMboxFullPath = string.Empty;
                    if (this.UseMboxWriterForThunderbird)
                    {
                        strFolder = strFolder.Substring(0, strFolder.LastIndexOfAny(new char[] { '\\', Path.DirectorySeparatorChar }));
                        destMboxFullPath = strFolder.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName;//Dir Structure
                    }
                    else
                        destMboxFullPath = strFolder.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName + ".mbox";//File Structure

                    // An existing file goes through the append overload, which keeps a stream
                    // already open on the same file.
                    if(!File.Exists(destMboxFullPath))
                        createMboxFile(destMboxFullPath);
                    else
                        createMboxFile(destMboxFullPath, true);

                }
                bItemAdded = false;
                mail = null;

                itemInFo = new ItemInfo();
                // With a null folder these reads throw, and the catch returns false after logging.
                itemInFo.FolderPath = p_objFolder.m_folderPath;
                itemInFo.ReaderID = p_objFolder.m_objFolderID.m_objMailboxId.m_strReaderID.ToString();

                if (pst_obj != null)
                {
                    IPMClassType type = pst_obj.m_objIPMClassType;
                    switch (type)
                    {
                        case IPMClassType.Note:
                            {
                                // The space check runs before anything is written, and uses the
                                // item's Size as the number of bytes needed.
                                checkIfMinimumSpaceAvailableAtDestination(strRootFolder, ((TORTEZA.SysMessagingItems.Mail)p_objItems.objGenericMsgItem).Size);
                                //Needs to convert to native format.
                                if (!GetDiskFull())
                                {
                                    mail = (TORTEZA.SysMessagingItems.Mail)pst_obj;

                                    // Items with no EML file are built from their fields.
                                    // Otherwise the stored EML is loaded and re-wrapped.
                                    if (string.IsNullOrEmpty(mail.m_strEMLFilePath))
                                        bItemAdded = addEMLFromMIME(mail);
                                    else
                                        bItemAdded = addEMLFromPath(mail.m_strEMLFilePath, mail);

                                    itemInFo.Subject = mail.Subject;
                                    itemInFo.Type = ItemType.Email;
                                }
                                // Cleared unconditionally, so the next item is checked afresh
                                // against the drive.
                                SetDiskFull(false);
                                if (bItemAdded)
                                {
                                    // mail is never null here, because bItemAdded can only be true
                                    // on the branch that assigned it.
                                    itemInFo.ExportedEntryID = mail.m_objMailID.GetUniqueID();
                                    RaiseOnExportSuccess(itemInFo);
                                }
                                else
                                    RaiseOnExportFailure(itemInFo);
                                break;
                            }
                        // Other item types write nothing and raise no event.
                        default:
                            break;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - AddItem", ex.Message);
                return false;
            }
            finally
            {
                // The stream is closed after every item, so the next item for the same folder
                // finds the file present and reopens it through the append overload. Overwrite
                // therefore truncates a file only in AddFolder or when it is first created.
                if (binaryWriter != null)
                {
                    // Flushes before closing so that bytes buffered by the writer reach the file.
                    binaryWriter.Flush();
                }
                if (binaryWriter != null)
                {
                    binaryWriter.Close();
                    binaryWriter = null;
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                    fileStream = null;
                }
            }
        }

        /// <summary>
        /// Splits on backslashes, drops empty segments, replaces characters that are invalid in
        /// file names with '_', and rejoins. For example, "\Inbox\\A:B" gives "Inbox\A_B". A null
        /// input throws inside the try and returns "".
        /// </summary>
        public static string RemoveInvalidChar(string strString)
        {
            string strCleanPath = "";
            try
            {
                string[] data = strString.Split(new char[] { '\\' });
                for (int x = 0; x < data.Length; x++)
                {
                    if (!string.IsNullOrEmpty(data[x]))
                    {
                        foreach (char c in Path.GetInvalidFileNameChars())
                        {
                            data[x] = data[x].Replace(c, '_');
                        }
                        strCleanPath = strCleanPath + "\\" + data[x];
                    }
                }
            }
            catch (Exception)
            { 
            
            }
            // Removes the backslash that the first join placed in front.
            return strCleanPath.TrimStart(new char[] { '\\' });
        }

        /// <summary>
        /// Reuses a stream or writer open on this file, and closes one open on another file.
        /// Otherwise it opens the file for append whatever the writer mode.
        /// </summary>
        private void createMboxFile(string p_FilePath, bool p_AlreadyExistFlag)
        {
            try
            {
                // A stream on a different file is closed through SaveMBox so that the checks below
                // open fresh ones.
                if (fileStream != null && fileStream.Name != Path.GetFullPath(p_FilePath))
                {
                    SaveMBox();
                    // SaveMBox closes only the stream, so the writer that wrapped it is dropped
                    // here.
                    binaryWriter = null;
                }
                if (fileStream == null)
                    fileStream = new FileStream(p_FilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                if (binaryWriter == null)
                    binaryWriter = new BinaryWriter(fileStream);
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - createMboxFile(string p_FilePath)", ex.Message + ex.StackTrace);
            }
        }


        /// <summary>
        /// Returns false when the EML cannot be loaded, and when GetMime fails and the raw copy
        /// completes. Every other path returns true, even after logged errors.
        /// </summary>
        public bool addEMLFromPath(string sEMLPath, TORTEZA.SysMessagingItems.Mail p_objMail)
        {
            // Loads the EML at sEMLPath, rebuilds its attachments from the item, writes a
            // separator line plus the MIME text, and falls back to copying the raw file when the
            // MIME text cannot be produced.
            Email email = null;
            string strInput = "";
            string strMail = null;
            bool success = false;

            string imagesTempFolder = "CloudMigrator";

            // Embedded messages are converted into EML files in this AppData subdirectory before
            // they are attached.
            string currentAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            string imageFolder = currentAppData + "\\" + imagesTempFolder + "\\";

            TORTEZA.MessagingHelper.MailManipulator objMailManipulator = new TORTEZA.MessagingHelper.MailManipulator();
            TORTEZA.SysMessagingItems.Mail objMessageItem = null;
            string filePath = null;
            try
            {
                email = new Chilkat.Email();
                // A load that throws is tried once more. A false result is turned into an
                // exception, which the outer catch logs before returning false.
                try { 
                    success = email.LoadEml(sEMLPath); 
                }
                catch (Exception) { 
                    success = email.LoadEml(sEMLPath); 
                }
                if (!success)
                {
                    throw new Exception(email.LastErrorText);
                }
                // The mbox separator is built as "From", the sender address, the three-letter
                // weekday and month, the day of the month, the time of day and the year. TimeOfDay
                // prints as hours:minutes:seconds, followed by fractional seconds when the time
                // has any.
                StringBuilder str = new StringBuilder("From ");
                formatSenderEmailAddress(email.FromAddress);

                try
                {
                    str = str.Append(email.FromAddress).Append(" ")
                    .Append(email.LocalDate.DayOfWeek.ToString().Substring(0, 3)).Append(" ");
                    str = str.Append(email.LocalDate.ToString("MMM").Substring(0, 3)).Append(" ")
                    .Append(email.LocalDate.Day).Append(" ").Append(email.LocalDate.TimeOfDay.ToString()).Append(" ")
                    .Append(email.LocalDate.Year);
                }
                catch (Exception)
                {
                }

                // The EML's own attachments are removed and then re-added from the item's
                // Attachments list. An item with no attachments therefore produces a message with
                // none.
                email.DropAttachments();

                //attachment add
                try
                {
                    string path1 = null;
                    if (p_objMail.Attachments != null)
                    {
                        for (int AttachmentCounter = 0; AttachmentCounter < p_objMail.Attachments.Count; AttachmentCounter++)
                        {
                            try
                            {
                                Attachment attach = (Attachment)p_objMail.Attachments[AttachmentCounter];

                                // Each attachment is written to a scratch file under the root,
                                // attached from that file, and then deleted.
                                path1 = strRootFolder + Path.DirectorySeparatorChar + "TempAttachments";
                                if (!Directory.Exists(path1))
                                {
                                    Directory.CreateDirectory(path1);
                                }

                                attach.FileName = ValidateName(attach.FileName);
                                // A name of 200 characters or more is cut to its first 100.
                                if (!(attach.FileName.Length < 200))
                                {
                                    attach.FileName = attach.FileName.Substring(0, 100);
                                }
                                path1 = path1 + Path.DirectorySeparatorChar + attach.FileName;

                                // An attachment with no bytes that holds an embedded message is
                                // converted to an EML file, read back as its content, and given an
                                // ".eml" suffix on its scratch name.
                                if (attach.AsArray == null)
                                {
                                    if (attach.IsEmbeded && attach.EmbeddedMessage != null)
                                    {
                                        objMailManipulator = new TORTEZA.MessagingHelper.MailManipulator();
                                        objMessageItem = (TORTEZA.SysMessagingItems.Mail)attach.EmbeddedMessage;
                                        string strTempGuid = Guid.NewGuid().ToString();
                                        string currentAppDataPath = imageFolder;
                                        filePath = currentAppDataPath + "\\" + strTempGuid + ".eml";
                                        objMailManipulator.convertEmailItemToEml(ref objMessageItem, filePath, currentAppDataPath);
                                        attach.AsArray = File.ReadAllBytes(filePath);
                                        path1 = path1 + ".eml";
                                    }
                                }
                                byte[] data = attach.AsArray;

                                try
                                {
                                    File.WriteAllBytes(path1, data);
                                    email.AddFileAttachment(path1);

                                }
                                catch (Exception exception)
                                {
                                    objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromMIME", exception.Message);
                                }
                                // The scratch file is deleted whether or not attaching succeeded.
                                // filePath holds the most recently converted embedded message, and
                                // File.Exists returns false while it is still null.
                                File.Delete(path1);
                                if (File.Exists(filePath))
                                    File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromPath", ex.Message);
                                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromPath", ex.Message);
                            }
                        }
                    }
                    // Removes the whole scratch directory after the loop. A failure, including the
                    // directory never having been created, is swallowed by the surrounding catch.
                    Directory.Delete(strRootFolder + Path.DirectorySeparatorChar + "TempAttachments", true);
                }
                catch (Exception)
                {
                }

                //Formatting body start
                try
                {

                    // Self-closing br and hr tags are rewritten in their short form in whichever
                    // body the message has.
                    if (email.HasHtmlBody())
                    {
                        string body = email.GetHtmlBody().Replace("<br />", "<br>").Replace("<hr />", "<hr>");
                        email.SetHtmlBody(body);
                    }

                    else
                    {
                        email.Body = email.Body.Replace("<br />", "<br>").Replace("<hr />", "<hr>");
                    }

                    try
                    {
                        strInput = null;
                        strInput = email.GetMime();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            WriteBinary(sEMLPath, str);
                            return false;
                        }
                        catch (Exception)
                        {
                            objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromPath", ex.Message);
                        }
                    }
                    //Formatting body ends
                }
                catch (Exception ex)
                {
                    objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromPath", ex.Message);
                }
                try
                {
                    // A trailing CRLF is removed, and "\n\n" is appended after the MIME text. A
                    // MIME text ending "body\r\n" is written ending "body\n\n". A null or very
                    // short strInput throws here, and the raw copy is tried instead.
                    if (strInput.Substring(strInput.Length - 2, 2) == "\r\n")
                    {
                        strInput = strInput.Substring(0, strInput.Length - 2);
                    }
                    strMail = str.ToString() + "\r\n" + strInput + "\n\n";
                    // The whole record is written as UTF-8 bytes in a single call.
                    binaryWriter.Write(Encoding.UTF8.GetBytes(strMail));
                }
                catch (Exception )
                {

                    try
                    {
                        WriteBinary(sEMLPath, str);
                    }
                    catch (Exception ex)
                    {
                        objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromPath", ex.Message);
                    }

                }
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromPath", ex.Message);
                return false;
            }
            finally
            {
                if (email != null)
                {
                    email.Dispose();
                    email = null;
                }
                if (objMessageItem != null)
                {
                    objMessageItem.Dispose();
                    objMessageItem = null;
                }
                if (objMailManipulator != null)
                {
                    objMailManipulator = null;
                }
                strInput = null;
                strMail = null;
                // Forces a collection after every message.
                GC.Collect();
            }
            return true;
        }

        /// <summary>
        /// Writes the separator line, then every line of the EML file with CRLF line endings
        /// whatever the file used, then "\n\n". The file is read and written again as UTF-8. An
        /// error is logged and can leave a partly written record.
        /// </summary>
        private void WriteBinary(string sEMLPath, StringBuilder sFromLine)
        {
            System.IO.StreamReader file = null;
            try
            {
                binaryWriter.Write(Encoding.UTF8.GetBytes(sFromLine.ToString()));
                binaryWriter.Write(Encoding.UTF8.GetBytes("\r\n"));
                string line;
                file = new System.IO.StreamReader(sEMLPath);
                while ((line = file.ReadLine()) != null)
                {
                    binaryWriter.Write(Encoding.UTF8.GetBytes(line + "\r\n"));
                }
                binaryWriter.Write(Encoding.UTF8.GetBytes("\n\n"));
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - WriteMBOX", ex.Message);
            }
            finally
            {
                if (file != null)
                    file.Dispose();
                GC.Collect();
            }
        }
        /// <summary>
        /// This function is for adding email in mime format.:Mime - Multi-Purpose Internet Mail Extensions
        /// </summary>
        /// <param name="p_objMail"></param>
        /// <returns></returns>
        private bool addEMLFromMIME(TORTEZA.SysMessagingItems.Mail p_objMail)
        {
            // Builds a new Chilkat Email from the item's recipients, subject, dates, body and
            // attachments, and writes it as one mbox record. Any error gives false.
            string strInput = string.Empty;
            string strMail = string.Empty;
            string strMBOXFormat = string.Empty;
            Email email = null;
            try
            {
                email = new Email();
                if (!string.IsNullOrEmpty(p_objMail.To))
                    email.AddMultipleTo(p_objMail.To);
                if (!string.IsNullOrEmpty(p_objMail.CC))
                    email.AddMultipleCC(p_objMail.CC);
                if (!string.IsNullOrEmpty(p_objMail.BCC))
                    email.AddMultipleBcc(p_objMail.BCC);
                if (!string.IsNullOrEmpty(p_objMail.Subject))
                    email.Subject = p_objMail.Subject;
                // The header From address is emptied unless it contains "@". The separator line
                // below still uses the raw SenderEmailAddress.
                email.FromAddress = formatSenderEmailAddress(p_objMail.SenderEmailAddress);
                StringBuilder str = new StringBuilder("From ");
                str = str.Append(p_objMail.SenderEmailAddress).Append(" ").Append(p_objMail.ReceivedDateTime.DayOfWeek.ToString().Substring(0, 3)).Append(" ");
                str = str.Append(p_objMail.ReceivedDateTime.ToString("MMM").Substring(0, 3))
                    .Append(" ").Append(p_objMail.ReceivedDateTime.Day).Append(" ")
                    .Append(p_objMail.ReceivedDateTime.TimeOfDay.ToString()).Append(" ").Append(p_objMail.ReceivedDateTime.Year);
                // The HTML body takes precedence over plain text. If both are empty, strMail stays
                // empty.
                if (!string.IsNullOrEmpty(p_objMail.HTMLBody))
                {
                    strMail = p_objMail.HTMLBody;
                }
                else if (!string.IsNullOrEmpty(p_objMail.Body))
                {
                    strMail = p_objMail.Body;
                }
                email.EmailDate = p_objMail.ReceivedDateTime;
                email.LocalDate = p_objMail.ReceivedDateTime;

                if (p_objMail.Attachments != null)
                {
                    for (int AttachmentCounter = 0; AttachmentCounter < p_objMail.Attachments.Count; AttachmentCounter++)
                    {
                        try
                        {
                            Attachment attach = (Attachment)p_objMail.Attachments[AttachmentCounter];

                            string path1 = strRootFolder + Path.DirectorySeparatorChar + "TempAttachments";
                            if (!Directory.Exists(path1))
                            {
                                Directory.CreateDirectory(path1);
                            }

                            // A null file name becomes empty before sanitising, because
                            // ValidateName cannot take null.
                            string path = "" + path1 + Path.DirectorySeparatorChar + ValidateName(attach.FileName ?? string.Empty);
                            byte[] data = attach.AsArray;

                            // Hidden attachments become related parts referenced from the body.
                            // Embedded ones are skipped on this path without being attached.
                            if (attach.Hidden)
                            {
                                strMail = processingInlineImages(strMail, email, attach, path, data);
                                continue;
                            }
                            if (attach.IsEmbeded)
                                continue;
                            try
                            {
                                File.WriteAllBytes(path, data);
                                email.AddFileAttachment(path);
                            }
                            catch (Exception exception)
                            {
                                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromMIME", exception.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromMIME", ex.Message);
                            objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - addEMLFromMIME()", ex.Message);
                        }
                    }
                    // The parts have taken the files' bytes, so the temp attachment directory is
                    // removed as on the EML path. A failure here is swallowed.
                    try
                    {
                        Directory.Delete(strRootFolder + Path.DirectorySeparatorChar + "TempAttachments", true);
                    }
                    catch (Exception)
                    {
                    }
                }
                // formatBody puts the chosen body on the email before GetMime is called, so the
                // body is part of the MIME text.
                strMail = formatBody(p_objMail, strMail, email);
                strInput = null;
                strInput = email.GetMime();
                // An empty or one-character MIME string makes Substring throw, and the method
                // returns false without writing.
                if (strInput.Substring(strInput.Length - 2, 2) == "\r\n")
                {
                    strInput = strInput.Substring(0, strInput.Length - 2);
                }
                strMBOXFormat = str.ToString() + "\r\n" + strInput + "\n\n";
                binaryWriter.Write(Encoding.UTF8.GetBytes(strMBOXFormat));
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs", ex.Message);
                return false;
            }
            finally
            {
                if (email != null)
                {
                    email.Dispose();
                    email = null;
                }
                GC.Collect();
            }

            return true;
        }
        /// <summary>
        /// Keeps the address only if it contains "@". For example, "admin" gives "" and "a@b" gives
        /// "a@b". A null or empty input also gives "".
        /// </summary>
        private string formatSenderEmailAddress(string p_SenderEmailAddress)
        {
            try
            {
                string strSenderEmail = string.Empty;
                if (string.IsNullOrEmpty(p_SenderEmailAddress))
                    strSenderEmail = "";
                else if (!p_SenderEmailAddress.Contains("@"))
                    strSenderEmail = "";
                else
                    strSenderEmail = p_SenderEmailAddress;
                return strSenderEmail;
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - formatBody", ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Uses the same HTML-over-plain precedence as addEMLFromMIME to decide whether f_Body is
        /// set as the HTML body or the plain body, after rewriting br and hr tags. If neither is
        /// present, the email gets no body and f_Body is returned unchanged.
        /// </summary>
        private string formatBody(TORTEZA.SysMessagingItems.Mail p_objMail, string f_Body, Email oEmail)
        {
            try
            {
                if (!string.IsNullOrEmpty(p_objMail.HTMLBody))
                {
                    f_Body = f_Body.Replace("<br />", "<br>").Replace("<hr />", "<hr>");
                    oEmail.SetHtmlBody(f_Body);
                }
                else if (!string.IsNullOrEmpty(p_objMail.Body))
                {
                    f_Body = f_Body.Replace("<br />", "<br>").Replace("<hr />", "<hr>");
                    oEmail.Body = f_Body;
                }
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - formatBody", ex.Message);
            }
            return f_Body;
        }
        /// <summary>
        /// This method is used to process images which are considered as inline images to emails.
        /// </summary>
        /// <param name="f_Body"></param>
        /// <param name="oEmail"></param>
        /// <param name="p_Attachmnt"></param>
        /// <param name="AttachPath"></param>
        /// <param name="f_Data"></param>
        /// <returns></returns>
        private string processingInlineImages(string f_Body, Email oEmail, Attachment p_Attachmnt, string AttachPath, byte[] f_Data)
        {
            // Writes the image to its scratch path, attaches it as a related file, and points
            // matching cid references in the body at the content ID returned. Errors while writing
            // the scratch file are ignored.
            try
            {
                File.WriteAllBytes(AttachPath, f_Data);
            }
            catch (Exception)
            {
            }
            string contentId = oEmail.AddRelatedFile(AttachPath);
            // Matches the literal text "cid:". The pattern has no special characters.
            Regex cidRegex = new Regex("cid:");
            MatchCollection cidMatches = cidRegex.Matches(f_Body);

            if (cidMatches.Count > 0)
            {
                foreach (Match item in cidMatches)
                {
                    try
                    {
                        // Takes the whole reference, from "cid:" up to, not including, the next
                        // double quote. With no quote after it, the negative length throws, and
                        // that match is logged and skipped.
                        int fIndex = item.Index;
                        int sIndex = f_Body.IndexOf("\"", fIndex + 5);
                        string cidValue = f_Body.Substring(fIndex, sIndex - fIndex);
                        // Only references that contain the attachment's file name are rewritten.
                        // For example, "cid:logo.png@01" with attachment logo.png becomes "cid:"
                        // plus the new content ID, and every occurrence in the body is replaced.
                        if (cidValue.Contains(p_Attachmnt.FileName))
                        {
                            f_Body = f_Body.Replace(cidValue, "cid:" + contentId);
                        }
                    }
                    catch (Exception ex)
                    {
                        objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - processingInlineImages", ex.Message);
                    }
                }
            }
            return f_Body;
        }
        /// <summary>
        /// This method is used for generating writer id by system
        /// </summary>
        /// <returns></returns>
        public override Guid GetWriterID()
        {
            return this.WriterID;
        }

        /// <summary>
        /// This method is used to save MBOX data to hardisk from the memory.
        /// </summary>
        public void SaveMBox()
        {
            // Closes and clears only the stream. binaryWriter keeps its reference, and the append
            // overload clears it when it switches files.
            try
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream = null;
                }
            }
            catch (Exception ex)
            {
                objLog.LogError(Path.GetTempPath(), "MboxWriter.cs - SaveMBox()", ex.Message);
            }
        }
        /// <summary>
        /// This is the virtual method that overrides the interface method to release the dynamic objects.
        /// </summary>
        public override void Release()
        {
            // Closes any stream still open, which matters when the last call was AddFolder, since
            // AddItem closes its own stream.
            SaveMBox();
        }

        private string ValidateName(string p_strName)
        {
            // Replaces each character that is invalid in a file name with '_' and cuts the result
            // to 240 characters. For example, "Q1: Plan?" becomes "Q1_ Plan_". A null name throws.
            string strValidate = p_strName;
            foreach (char invalidch in Path.GetInvalidFileNameChars())
            {
                strValidate = strValidate.Replace(invalidch, '_');
            }
            if (strValidate.Length > 240)
            {
                strValidate = strValidate.Substring(0, 240);
            }
            return strValidate;
        }

        public bool GetDiskFull()
        {
            // Reflects the most recent space check since AddItem last cleared it.
            return isDiskFull;
        }

        public void SetDiskFull(bool value)
        {
            // Set to true by the space check and to false by AddItem after each Note item.
            isDiskFull = value;
        }
    }

}
