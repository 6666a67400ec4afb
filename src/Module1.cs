/*
 * Implements a console tool that uploads one file to an FTP server or downloads matching files
 * from it, chosen by dash-prefixed command-line switches. Main parses the switches, echoes them
 * with the password masked, checks that all are present, then calls UploadFTPFile or
 * DownloadFTPFiles. The download path lists the remote folder and matches entries against a
 * name.extension pattern where "*" is a wildcard, descending one level into a matching folder.
 * Each file is first fetched over FTP with credentials and, if that fails, retried over HTTP
 * through a rewritten URL. The only shared state is sError, which holds the last upload failure
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace caltavex
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    sealed class Module1
    {
        /// <summary>
        /// Holds the message of the most recent exception caught in UploadFTPFile; nothing else in
        /// this module writes it.
        /// </summary>
        static string sError = "";
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        [STAThread]
        public static void Main()
        {
            // Splitting the whole command line on " -" yields one element per switch, with its
            // letter first; for example prog -h host -u me -o d gives "prog", "h host", "u me", "o
            // d". Values that themselves contain " -" would be cut at that point.
            var sParametros = Strings.Split(Environment.CommandLine, " -");
            string sHost = "";
            string sUser = "";
            string sPass = "";
            string sFrom = "";
            string sTo = "";
            // Upload is the default when no -o switch is given.
            string sOption = "u";
            int lLoop;
            // Each element is tested against every switch letter; if a switch repeats, the last
            // occurrence wins because later assignments overwrite earlier ones.
            for (lLoop = 0; lLoop <= sParametros.Count() - 1; lLoop += 1)
            {
                if (Operators.CompareString(Strings.Left(sParametros[lLoop], 1), "h", false) == 0)
                {
                    // Mid from position 3 drops the switch letter and the following space, so "h
                    // host" yields "host".
                    sHost = Strings.Trim(Strings.Mid(sParametros[lLoop], 3));
                }

                if (Operators.CompareString(Strings.Left(sParametros[lLoop], 1), "u", false) == 0)
                {
                    sUser = Strings.Trim(Strings.Mid(sParametros[lLoop], 3));
                }

                if (Operators.CompareString(Strings.Left(sParametros[lLoop], 1), "p", false) == 0)
                {
                    sPass = Strings.Trim(Strings.Mid(sParametros[lLoop], 3));
                }

                if (Operators.CompareString(Strings.Left(sParametros[lLoop], 1), "l", false) == 0)
                {
                    // Quotes are removed only from the local and remote paths, so those two may be
                    // quoted to carry spaces.
                    sFrom = Strings.Replace(Strings.Trim(Strings.Mid(sParametros[lLoop], 3)), "\"", "");
                }

                if (Operators.CompareString(Strings.Left(sParametros[lLoop], 1), "r", false) == 0)
                {
                    sTo = Strings.Replace(Strings.Trim(Strings.Mid(sParametros[lLoop], 3)), "\"", "");
                }

                if (Operators.CompareString(Strings.Left(sParametros[lLoop], 1), "o", false) == 0)
                {
                    // Lower-casing lets -o U and -o D work; any value other than "u" or "d" is
                    // rejected below.
                    sOption = Strings.LCase(Strings.Trim(Strings.Mid(sParametros[lLoop], 3)));
                }
            }

            Console.WriteLine("==Connection data");
            Console.WriteLine("==Host: " + sHost);
            Console.WriteLine("==Username: " + sUser);
            // Prints one asterisk per password character, so only the length is shown.
            Console.WriteLine("==Password: " + Strings.StrDup(Strings.Len(sPass), "*"));
            Console.WriteLine("==Local" + Interaction.IIf(Operators.CompareString(sOption, "u", false) == 0, "", " folder") + ": " + sFrom);
            Console.WriteLine("==Remote" + Interaction.IIf(Operators.CompareString(sOption, "u", false) == 0, "", " folder") + ": " + sTo);
            Console.WriteLine("==Option: " + Interaction.IIf(Operators.CompareString(sOption, "u", false) == 0, "Upload file", "Download file/s"));
            Console.WriteLine("");
            // The option is checked before the other values, so a bad option reports wrong
            // parameters even when the other switches are also missing.
            if (Operators.CompareString(sOption, "u", false) != 0 & Operators.CompareString(sOption, "d", false) != 0)
            {
                Console.WriteLine("error: wrong parameters");
            }
            else if (Operators.CompareString(sHost, "", false) != 0 & Operators.CompareString(sUser, "", false) != 0 & Operators.CompareString(sPass, "", false) != 0 & Operators.CompareString(sFrom, "", false) != 0 & Operators.CompareString(sTo, "", false) != 0)
            {
                // For upload, the local value is the file to send and the remote value is the
                // target path under the host; for download, they are the destination folder and
                // the remote name pattern.
                if (Operators.CompareString(sOption, "u", false) == 0)
                {
                    if (UploadFTPFile(sHost, sUser, sPass, sFrom, sTo))
                    {
                        Console.WriteLine("Uploaded.");
                    }
                }
                else
                {
                    // The boolean result is not used here; DownloadFTPFiles prints its own success
                    // and error lines.
                    DownloadFTPFiles(sHost, sUser, sPass, sFrom, sTo);
                }
            }
            else
            {
                // Reached when any of host, user, password, local or remote is empty; the message
                // says parameters are missing for the upload.
                Console.WriteLine("error:\r\nFaltan parámetros para subir el archivo. Verifique los datos mostrados.");
            }

            // Ends the application through the Visual Basic runtime.
            ProjectData.EndApp();
        }

        /// <summary>
        /// Returns true when at least one file was downloaded; one file that fails both over FTP
        /// and over HTTP returns false immediately, leaving any remaining matches untried.
        /// </summary>
        public static bool DownloadFTPFiles(string ftpAddress, string ftpUser, string ftpPassword, string localFolder, string remoteSource)
        {
            bool bRes;
            bool bDownloaded = false;
            var sAddress = "";
            sAddress = Strings.Trim((Operators.CompareString(Strings.Left(ftpAddress, 6), "ftp://", false) != 0 ? "ftp://" : "") + ftpAddress);
            if (!remoteSource.StartsWith("/"))
                remoteSource = "/" + remoteSource;
            string sFolder = "";
            sFolder = Strings.Trim(sAddress) + Strings.Mid(remoteSource, 1, Strings.InStrRev(remoteSource, "/"));
            if (!sFolder.EndsWith("/"))
                sFolder += "/";
            string sFile = "";
            string sFName = "";
            string sFExtension = "";
            // The text after the last slash is the pattern; it splits at the first dot, so
            // "report.txt" gives name "report" and extension "txt", and "a.b.c" gives "a" and
            // "b.c". A remote value ending in "/" leaves both empty.
            sFile = Strings.Mid(remoteSource, Strings.InStrRev(remoteSource, "/") + 1);
            if (Operators.CompareString(sFile, "", false) != 0)
            {
                if (Strings.InStr(sFile, ".") != 0)
                {
                    sFName = Strings.Mid(sFile, 1, Strings.InStr(sFile, ".") - 1);
                    sFExtension = Strings.Mid(sFile, Strings.InStr(sFile, ".") + 1);
                }
                else
                {
                    sFName = sFile;
                    sFExtension = "";
                }
            }

            // Guarantees a trailing separator and creates the local folder, including missing
            // parents, before anything is written into it.
            if (!localFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                localFolder += Path.DirectorySeparatorChar;
            if (!Directory.Exists(localFolder))
                Directory.CreateDirectory(localFolder);
            string sFileDestination = "";
            string sFileSource = "";
            try
            {
                Console.WriteLine("Coneccting to FTP server.");
                // LIST returns one text line per entry, which the loop below parses column by
                // column.
                var request = (FtpWebRequest)WebRequest.Create(new Uri(sFolder));
                request.Credentials = new NetworkCredential(ftpUser, ftpPassword);
                request.UsePassive = true;
                Console.WriteLine("Passive mode: " + Conversions.ToString(request.UsePassive));
                request.UseBinary = true;
                Console.WriteLine("Binary mode: " + Conversions.ToString(request.UseBinary));
                request.EnableSsl = false;
                Console.WriteLine("Using SSL: " + Conversions.ToString(request.EnableSsl));
                request.Method = "LIST";
                Console.WriteLine("Connected.");
                try
                {
                    Console.WriteLine("Retrieving list of files...");
                    var response = (FtpWebResponse)request.GetResponse();
                    var files = new List<string>();
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        files = reader.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    response.Close();
                    Console.WriteLine("Reading files on FTP...");
                    foreach (var fil in files)
                    {
                        // Runs of spaces collapse because empty entries are removed, so column
                        // positions stay stable.
                        var item = fil.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        // The first column is a Unix-style permission string whose leading "d"
                        // marks a directory.
                        bool isFile = Operators.CompareString(item[0].Substring(0, 1), "d", false) != 0;
                        bool isFolder = Operators.CompareString(item[0].Substring(0, 1), "d", false) == 0;
                        if (isFile | isFolder)
                        {
                            string sItemName = string.Empty;
                            // When the address contains this substring the name is taken as the
                            // last column alone, so names with spaces keep only their final word.
                            if (Strings.InStr(sAddress, "mellatix") != 0)
                            {
                                if (Operators.CompareString(item[item.Count() - 1], "", false) != 0)
                                {
                                    sItemName = item[item.Count() - 1];
                                }
                            }
                            else
                            {
                                // Columns from index 8 onward are joined with single spaces;
                                // "-rw-r--r-- 1 u g 120 Jan 1 10:00 my file.txt" yields " my
                                // file.txt", and the leading space is trimmed next.
                                for (int i = 8; i <= item.Length - 1; i++)
                                    sItemName = string.Join(" ", sItemName, item[i]);
                            }

                            sItemName = sItemName.Trim();
                            // Only the first two dot-separated parts are compared, so "a.b.c" is
                            // matched as name "a" and extension "b".
                            var sItemNameParts = Strings.Split(sItemName, ".");
                            if (isFile)
                            {
                                // The name and the extension each match case-insensitively or via
                                // "*"; pattern "*.txt" takes every .txt file, and a file without a
                                // dot compares an empty extension.
                                if ((Operators.CompareString(Strings.LCase(sItemNameParts[0]), Strings.LCase(sFName), false) == 0 | Operators.CompareString(sFName, "*", false) == 0) & (Operators.CompareString(Strings.LCase(sItemNameParts.Length > 1 ? sItemNameParts[1] : ""), Strings.LCase(sFExtension), false) == 0 | Operators.CompareString(sFExtension, "*", false) == 0))
                                {
                                    sFileSource = sFolder + sItemName;
                                    sFileDestination = localFolder;
                                    if (!sFileDestination.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                        sFileDestination += Path.DirectorySeparatorChar;
                                    sFileDestination += sItemName;
                                    // Skips a listed name that would resolve outside the local
                                    // folder, such as one containing "..", and continues with the
                                    // next entry.
                                    if (!IsPathInFolder(localFolder, sFileDestination))
                                    {
                                        Console.WriteLine("error: invalid file name " + sItemName + ".");
                                        continue;
                                    }
                                    Console.WriteLine("Download file via FTP: " + sFileSource);
                                    // A file is tried first over FTP with the credentials, then
                                    // over plain HTTP via DownloadViaURL.
                                    if (!DownloadUniqueFile(ftpUser, ftpPassword, sFileDestination, sFileSource))
                                    {
                                        Console.WriteLine("error: unable to download the file " + sItemName + " via FTP.");
                                        Console.WriteLine("Download file via URL: " + sFileSource);
                                        if (!DownloadViaURL(sFileDestination, sFileSource))
                                        {
                                            Console.WriteLine("error: unable to download the file " + sItemName + " via URL.");
                                            // Returns without the summary message below and
                                            // without trying later entries.
                                            return false;
                                        }
                                        else
                                            bDownloaded = true;
                                    }
                                    else
                                        bDownloaded = true;
                                }
                            }
                            else if (isFolder && Operators.CompareString(Strings.LCase(sItemNameParts[0]), Strings.LCase(sFName), false) == 0)
                            {
                                // A directory matches only when its first dot-separated part
                                // equals the pattern name; "*" does not select folders here.
                                Console.WriteLine("Folder name: " + sItemNameParts[0]);
                                string sSubFolder = "";
                                sSubFolder = sFolder + sItemName;
                                if (!sSubFolder.EndsWith("/"))
                                    sSubFolder += "/";
                                var subRequest = (FtpWebRequest)WebRequest.Create(new Uri(sSubFolder));
                                subRequest.Credentials = request.Credentials;
                                subRequest.UsePassive = request.UsePassive;
                                subRequest.UseBinary = request.UseBinary;
                                subRequest.EnableSsl = request.EnableSsl;
                                // NLST returns bare names, unlike LIST, so no column parsing is
                                // needed inside the subfolder.
                                subRequest.Method = "NLST";
                                var subResponse = (FtpWebResponse)subRequest.GetResponse();
                                var subFiles = new List<string>();
                                using (var reader = new StreamReader(subResponse.GetResponseStream()))
                                {
                                    string line = reader.ReadLine();
                                    // Reading stops at the first empty line or at end of stream.
                                    while (!string.IsNullOrEmpty(line))
                                    {
                                        subFiles.Add(line);
                                        line = reader.ReadLine();
                                    }
                                }

                                for (int i = 0; i <= subFiles.Count - 1; i++)
                                {
                                    // Only names containing a dot are treated as files, excluding
                                    // "." and ".."; nested folders are not descended into.
                                    if (Operators.CompareString(subFiles[i], ".", false) != 0 & Operators.CompareString(subFiles[i], "..", false) != 0 & subFiles[i].Contains("."))
                                    {
                                        Console.WriteLine("Folder: " + sItemNameParts[0] + " - File name: " + subFiles[i] + ".");
                                        sFileSource = sSubFolder + subFiles[i];
                                        sFileDestination = localFolder;
                                        if (!sFileDestination.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                            sFileDestination += Path.DirectorySeparatorChar;
                                        // Files from the subfolder are written straight into the
                                        // local folder, not into a matching local subfolder, so
                                        // same-named files overwrite each other.
                                        sFileDestination += subFiles[i];
                                        if (!IsPathInFolder(localFolder, sFileDestination))
                                        {
                                            Console.WriteLine("error: invalid file name " + subFiles[i] + ".");
                                            continue;
                                        }
                                        Console.WriteLine("Download file via FTP: " + sFileSource);
                                        if (!DownloadUniqueFile(ftpUser, ftpPassword, sFileDestination, sFileSource))
                                        {
                                            Console.WriteLine("error: unable to download the file " + sItemName + " via FTP.");
                                            Console.WriteLine("Download file via URL: " + sFileSource);
                                            if (!DownloadViaURL(sFileDestination, sFileSource))
                                            {
                                                Console.WriteLine("error: unable to download the file " + sItemName + " via URL.");
                                                return false;
                                            }
                                            else
                                            {
                                                Console.WriteLine("Downloaded.");
                                                bDownloaded = true;
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("Downloaded.");
                                            bDownloaded = true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // bDownloaded is set only after a successful FTP or HTTP download, so no
                    // matches gives the error below and false.
                    if (bDownloaded)
                    {
                        Console.WriteLine("Downloaded.");
                        bRes = true;
                    }
                    else
                    {
                        Console.WriteLine("error: unable to download the file/folder " + remoteSource);
                        bRes = false;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Console.WriteLine("Unable to retriev list of files.");
                    // If the listing fails, a direct HTTP download is tried, but only when the
                    // pattern has both a name and an extension; a wildcard pattern is requested
                    // literally.
                    if (Operators.CompareString(sFName, "", false) != 0 & Operators.CompareString(sFExtension, "", false) != 0)
                    {
                        Console.WriteLine("Downloading file " + sFName + "." + sFExtension + " via URL.");
                        sFileSource = sFolder + sFName + "." + sFExtension;
                        sFileDestination = localFolder;
                        if (!sFileDestination.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            sFileDestination += Path.DirectorySeparatorChar;
                        sFileDestination = sFileDestination + sFName + "." + sFExtension;
                        if (!DownloadViaURL(sFileDestination, sFileSource))
                        {
                            Console.WriteLine("error: unable to download the file " + sFName + "." + sFExtension + " via URL.");
                            bRes = false;
                        }
                        else
                        {
                            Console.WriteLine("Downloaded.");
                            bRes = true;
                        }
                    }
                    else
                    {
                        bRes = false;
                        Console.WriteLine("error: " + ex.Message);
                    }

                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                // Catches failures while building the LIST request, such as an invalid URI from a
                // malformed host.
                ProjectData.SetProjectError(ex);
                bRes = false;
                Console.WriteLine("error: " + ex.Message);
                ProjectData.ClearProjectError();
            }

            return bRes;
        }

        /// <summary>
        /// Tells whether path resolves to a location inside folder, returning false when either
        /// path cannot be resolved.
        /// </summary>
        private static bool IsPathInFolder(string folder, string path)
        {
            try
            {
                string sBase = Path.GetFullPath(folder);
                if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    sBase += Path.DirectorySeparatorChar;
                // The appended separator stops a sibling like "C:\data2\x" from matching base
                // "C:\data"; the comparison ignores case.
                return Path.GetFullPath(path).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads one FTP URL to a local file with the given credentials, reporting any
        /// exception as false.
        /// </summary>
        public static bool DownloadUniqueFile(string sUser, string sPWD, string sFileDestination, string sFileSource)
        {
            bool bRes;
            var downloadClient = new WebClient();
            try
            {
                downloadClient.Credentials = new NetworkCredential(sUser, sPWD);
                downloadClient.DownloadFile(sFileSource, sFileDestination);
                downloadClient.Dispose();
                bRes = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                downloadClient.Dispose();
                bRes = false;
                ProjectData.ClearProjectError();
            }

            return bRes;
        }

        /// <summary>
        /// Downloads without credentials after turning the FTP address into an HTTP one; any
        /// exception gives false.
        /// </summary>
        public static bool DownloadViaURL(string sFileDestination, string sFileSource)
        {
            bool bRes;
            var downloadClient = new WebClient();
            try
            {
                sFileSource = Strings.Replace(sFileSource, "public_html/", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                sFileSource = Strings.Replace(sFileSource, "ftp://", "http://", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                sFileSource = Strings.Replace(sFileSource, "http://ftp.", "http://www.", 1, 1, Microsoft.VisualBasic.CompareMethod.Binary);
                downloadClient.DownloadFile(sFileSource, sFileDestination);
                downloadClient.Dispose();
                bRes = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                downloadClient.Dispose();
                bRes = false;
                ProjectData.ClearProjectError();
            }

            return bRes;
        }

        /// <summary>
        /// Returns true after the whole local file has been stored at the target path, creating the
        /// target folder first if it cannot be listed.
        /// </summary>
        public static bool UploadFTPFile(string ftpAddress, string ftpUser, string ftpPassword, string fileToUpload, string targetFileName)
        {
            bool bRes;
            string sAddress;
            string sFolder;
            sAddress = Strings.Trim((Operators.CompareString(Strings.Left(ftpAddress, 6), "ftp://", false) != 0 ? "ftp://" : "") + ftpAddress);
            string sFinalAddress = "";
            sFinalAddress += Strings.Trim(sAddress);
            if (!ftpAddress.EndsWith("/") & !targetFileName.StartsWith("/"))
                sFinalAddress += "/";
            sFinalAddress = Strings.Trim(sFinalAddress + targetFileName);
            sFolder = "";
            sFolder = Strings.Mid(sFinalAddress, 1, Strings.InStrRev(sFinalAddress, "/"));
            try
            {
                var request = (FtpWebRequest)WebRequest.Create(sFolder);
                request.UsePassive = true;
                request.Credentials = new NetworkCredential(ftpUser, ftpPassword);
                // The NLST call serves only as an existence probe; its response is closed at once.
                request.Method = "NLST";
                try
                {
                    using (var responseNlst = (FtpWebResponse)request.GetResponse())
                    {
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    // A failed probe is taken to mean the folder is missing; MKD creates only the
                    // last level, and if it fails the exception reaches the outer catch and the
                    // upload returns false.
                    request = (FtpWebRequest)WebRequest.Create(sFolder);
                    request.UsePassive = true;
                    request.Credentials = new NetworkCredential(ftpUser, ftpPassword);
                    request.Method = "MKD";
                    request.GetResponse().Close();
                    ProjectData.ClearProjectError();
                }

                request = null;
                var requestFileUpload = (FtpWebRequest)WebRequest.Create(new Uri(sFinalAddress));
                requestFileUpload.UsePassive = true;
                requestFileUpload.Credentials = new NetworkCredential(ftpUser, ftpPassword);
                requestFileUpload.Method = "STOR";
                // The file is streamed in fixed-size chunks until Read returns zero, so the whole
                // file is never held in memory.
                using (var fileStream = File.OpenRead(fileToUpload))
                {
                    using (var requestStream = requestFileUpload.GetRequestStream())
                    {
                        int count;
                        do
                        {
                            var buffer = new byte[10241];
                            count = fileStream.Read(buffer, 0, buffer.Length);
                            if (count > 0)
                            {
                                requestStream.Write(buffer, 0, count);
                                // Position is the total read so far, so each line shows cumulative
                                // bytes rather than the chunk size.
                                Console.WriteLine("Uploaded {0} bytes", fileStream.Position);
                            }
                        }
                        while (count > 0);
                    }
                }

                bRes = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // Failures while opening or sending the file, or from MKD, are stored in sError
                // and printed.
                sError = ex.Message;
                Console.WriteLine("error: " + sError);
                bRes = false;
                ProjectData.ClearProjectError();
            }

            return bRes;
        }
    }
}
