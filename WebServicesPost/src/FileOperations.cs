/*
 * Carries out the work of each polling cycle: finding input files, posting them through a shared
 * WebClient, saving the reply and moving the input aside. Scan lists the files in a directory that
 * match a mask and hands each full path to a FileAction delegate, either ProcessFile or StopFile.
 * ProcessFile picks a content type and a reply file name, then calls the client method that
 * matches the configured resource. It writes the reply through CreateFile and moves the input to a
 * Done or Error subfolder. The static logger, settings and client are created on first use of the
 * class, and Configure must copy the settings onto the client before ProcessFile runs.
 */
using System;
using System.IO;
using System.Net.Mime;
using System.Globalization;
using Pelrenor.Web.Client;

namespace WebServicesPost
{
    /// <summary>
    /// Callback for Scan; its bool result for the last file found becomes Scan's return value.
    /// </summary>
    public delegate bool FileAction(String fullFilePathName);

    public static class FileOperations
    {
        static object locker = new object();
        /// <summary>
        /// Counter appended to ids; it is never reset, so it keeps rising across milliseconds until
        /// it wraps.
        /// </summary>
        static int id = 0;
        /// <summary>
        /// Last id handed out, which NewId compares against to detect a repeat.
        /// </summary>
        static string oldId = "";

        /// <summary>
        /// Builds a 21-digit id from the current time to the millisecond (17 digits) plus a
        /// four-digit counter. Only when the new id equals the previous one is the counter raised
        /// and the id rebuilt. For example, two calls in the same millisecond with the counter at 0
        /// give ...0000 and then ...0001. After 9999 the counter returns to 1, not 0.
        /// </summary>
        private static String NewId()
        {
            string newid = String.Format(CultureInfo.CurrentCulture, "{0:yyyyMMddHHmmssfff}{1:0000}", DateTime.Now, id);
            if (newid.Equals(oldId, StringComparison.CurrentCulture))
            {
                lock (locker)
                {
                    id++;
                    if (id > 9999)
                        id = 1;
                }
                newid = String.Format(CultureInfo.CurrentCulture, "{0:yyyyMMddHHmmssfff}{1:0000}", DateTime.Now, id);
            }
            oldId = newid;
            return newid;
        }

        /// <summary>
        /// Copies inStream to outStream in 2048-byte chunks until Read returns 0, which marks the
        /// end of the stream.
        /// </summary>
        static void StreamCopy(Stream inStream, Stream outStream)
        {
            int bytesRead = 2048;
            byte[] buffer = new byte[2048];
            while (true)
            {
                bytesRead = inStream.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                    outStream.Write(buffer, 0, bytesRead);
                else
                    break;
            }
        }

        static private void CreateFile(Stream response, string newFileName)
        {
            using (FileStream returnFile = File.Create(newFileName))
            {
                // Rewinds so the whole reply is written from its first byte; this needs a stream
                // that supports seeking.
                response.Position = 0;
                StreamCopy(response, returnFile);
                if (_config.Console)
                    Console.WriteLine(String.Format(CultureInfo.CurrentCulture, "{0:dd/MM/yyyy HH:mm:ss} Created file [{1}]", DateTime.Now, newFileName));
                Log.InfoFormat("Success created [{0}]", newFileName);
            }
        }

        /// <summary>
        /// Should only call after the config in checked, see Program 
        /// </summary>
        public static void Configure()
        {
            // Copies every connection setting onto the shared client. ProcessFile relies on
            // Resource being set here to choose which client call to make.
            webClient.Accept = _config.Accept;
            webClient.Host = _config.Host;
            webClient.Participant = _config.Participant;
            webClient.Password = _config.Password;
            webClient.Protocol = _config.Protocol;
            webClient.ProxyAddress = _config.ProxyAddress;
            webClient.ProxyPort = _config.ProxyPort;
            webClient.Resource = _config.Resource;
            webClient.UserName = _config.UserName;
            webClient.Timeout = _config.Timeout;
        }


        /// <summary>
        /// Scan a directory for files matching a search string. For each matching file
        /// call fileAction
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileMask">for example *.xml or *.zip</param>
        /// <param name="fileAction">the function to which to pass the file info</param>
        /// <returns>the result of fileAction for the last file, false when no file was found</returns>
        public static bool Scan(string filePath, string fileMask, FileAction fileAction)
        {
            // Stays false when the mask matches nothing; otherwise it holds only the last
            // callback's result.
            bool more = false;
            DirectoryInfo di = new DirectoryInfo(filePath);
            // GetFiles throws when the directory does not exist, and that exception passes out of
            // Scan to its caller.
            FileInfo[] dFiles = di.GetFiles(fileMask);
            foreach (FileInfo fi in dFiles)
            {
                Log.DebugFormat("Found a file [{0}]",fi.FullName);
                more = fileAction(fi.FullName);
            }
            return more;
        }

        /// <summary>
        /// Static fields initialise in text order when the class is first used, so _config is read
        /// before webClient is built. A configuration error at that point surfaces as a
        /// TypeInitializationException.
        /// </summary>
        static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FileOperations));
        static AppConfig _config = AppConfig.GetConfig();

              

        public static void ErrorLog(string message)
        {
            Log.Error(message);
        }

        /// <summary>
        /// Single client shared by all calls. It is given ErrorLog, which writes to this class's
        /// logger.
        /// </summary>
        static WebClient webClient = new WebClient(ErrorLog);
        /// <summary>
        /// Process a .zip  or a .xml file 
        /// </summary>
        /// <param name="fileFullPath">The fully qualified zip or xml file name</param>
        /// <returns>always true</returns>
        /// <remarks>INTERFACE: Keeping the name of the function the same to fit into the scan</remarks>
        public static bool ProcessFile(String fileFullPath)
        {
            // A file that disappears between the scan and this call is skipped without a log
            // entry.
            if (File.Exists(fileFullPath))
            {
                // Prep for the move to error files
                string moveTo = System.IO.Path.Combine(_config.Pli + @"\Error", System.IO.Path.GetFileName(fileFullPath));

                // moveTo starts as the Error folder under Pli and is switched to Done only after a
                // reply file is written, so the finally block files the input by outcome. An
                // exception from the post still leaves this method after the move.
                try
                {

                    string contentType = "text/xml";
                    if (Path.GetExtension(fileFullPath).Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
                        contentType = "application/zip";

                    string replyFileName;
                    // The reply extension follows Accept, not the input. With Accept containing
                    // "zip" in any case, the input orders.xml becomes "orders" plus a new id plus
                    // ".zip" in Plo.
                    if (_config.Accept.ToLower(CultureInfo.CurrentCulture).Contains("zip"))
                    {
                        replyFileName = System.IO.Path.Combine(_config.Plo, System.IO.Path.GetFileNameWithoutExtension(fileFullPath) + NewId() + ".zip");
                    }
                    else
                    {
                        replyFileName = System.IO.Path.Combine(_config.Plo, System.IO.Path.GetFileNameWithoutExtension(fileFullPath) + NewId() + ".xml");
                    }

                    // Two fixed resource paths use their dedicated client calls, which take the
                    // file path. Any other resource gets the file opened here and posted as a
                    // stream.
                    if (webClient.Resource.Equals("/msats/ws/NMIDiscovery/", StringComparison.CurrentCultureIgnoreCase))
                    {
                        using (Stream response = webClient.DoNmiDiscovery(fileFullPath, contentType))
                            CreateFile(response, replyFileName);
                    }
                    else
                    {
                        if (webClient.Resource.Equals("/msats/ws/NMIDetail/", StringComparison.CurrentCultureIgnoreCase))
                        {
                            using (Stream response = webClient.DoNmiDetail(fileFullPath, contentType))
                                CreateFile(response, replyFileName);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(fileFullPath)) throw new ArgumentNullException("dataFileName", "DoPost dataFilename cannot be null or empty");
                            using (Stream fs = File.OpenRead(fileFullPath))
                                using (Stream response = webClient.DoPost(fs, contentType))
                                CreateFile(response, replyFileName);
                        }
                    }
                    moveTo = System.IO.Path.Combine(_config.Pli + @"\Done", System.IO.Path.GetFileName(fileFullPath));
                }
                finally
                {
                    try
                    {
                        // Deleting first keeps File.Move from failing when a file of that name
                        // already sits in the target folder.
                        if (File.Exists(moveTo))
                        {
                            File.Delete(moveTo);
                            Log.ErrorFormat("Deleted [{0}] as it already existed, use unique file names", moveTo);
                            if (_config.Console)
                                Console.WriteLine("Deleted non-unique file " + moveTo);
                        }
                        File.Move(fileFullPath, moveTo);
                        Log.DebugFormat("Moved [{0}] to [{1}]", fileFullPath, moveTo);
                    }
                    catch (IOException ex)
                    {
                        // Only IOException is caught. After a failed move the input stays in Pli,
                        // so the next scan picks it up again.
                        Log.ErrorFormat("Move fail file [{0}] to [{1}]", fileFullPath, moveTo);
                        Log.Error("Move fail file exception ", ex);
                        if (_config.Console)
                            Console.WriteLine("Move exception => " + ex.Message);
                    }
                }
            }
            return true;
        }

        public static bool StopFile(String stopFileFullPath)
        {
            // Deleting the stop file means it ends only one run. Returning true tells Scan, and
            // through it Main, that a stop was found.
            File.Delete(stopFileFullPath);
            return true; // These are with a wild card "*.stp" so there may be more than one stop
        }

    }

}
