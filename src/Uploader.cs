using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using CustomExtensions;

namespace TicketDbg
{
    class Uploader
    {
        public int ZipErrorCount;
        public int UploadErrorCount;
        public Exception LastError;
        long uploadProgressState = 0;
        public List<UploadLocation> TicketUploaders { get; set; }
        public Dictionary<string, string> GeneralProperties { get; set; }
        public string ZipFileName { get; set; }   // without directory path
        public string RootDirectory { get; set; }
        public List<UploadGroup> UploadGroups { get; set; }
        public HardwareDetails SystemInformation { get; set; }   // Optional
        public int Version = 3; // So you know when these were uploaded

        long zipProgressTotalSize = 0;
        public Engine _engine = null;
        bool DoZipButNoUpload = false;


        public Uploader()
        {
            UploadGroups = new List<UploadGroup>();
            TicketUploaders = new List<UploadLocation>();
            SystemInformation = new HardwareDetails();
        }

        public Uploader(Engine engine)
        {
            _engine = engine;
            UploadGroups = new List<UploadGroup>();
            TicketUploaders = new List<UploadLocation>();
            SystemInformation = engine.SystemInfo;
        }

        /// <summary>
        /// Process the parcels and upload them to the designated locations
        /// </summary>
        /// <returns>If everything uploaded well</returns>
        public bool TicketZipAndUpload(bool doZipButNoUpload = false)
        {
            var result = false;
            DoZipButNoUpload = doZipButNoUpload;
            int index = 0;
            foreach (var group in UploadGroups)
            {
                // Per individual upload / zip file naming
                string folderName = String.Format("upload{0}", index);
                string bagUploadFolder = PathEx.Combine(RootDirectory, folderName);
                Directory.CreateDirectory(bagUploadFolder);
                index++;
                Dictionary<string, string> tmpProperties = new Dictionary<string, string>(GeneralProperties);
                tmpProperties["File Description"] = group.Comment;
                tmpProperties["File Guid"] = group.FileGuid.ToString();
                tmpProperties["Upload Timestamp"] = String.Format("{0}", group.EstimatedUploadTime.ToTicketDateTimeString());

                // See if we need to create a brand new local-only processing file
                if (group.IsPrimaryParcel)
                {
                    var processingFileName = PathEx.Combine(bagUploadFolder, "processing.metadata.xml");
                    WriteProcessorMetadata(processingFileName, group.FileGuid, ZipFileName, group.Comment, GeneralProperties["Project"],
                        group.HttpHeaders, group.EstimatedUploadTime);
                    group.AddFile(processingFileName);
                }

                // Make the actual upload / zip location list
                var uploadDestinations = new List<UploadLocation>();
                foreach (var dest in TicketUploaders)
                {
                    uploadDestinations.Add(dest);
                }

                // Create and upload zip file
                var zipFullPath = PathEx.Combine(bagUploadFolder, ZipFileName);
                result = DoZipAndUpload(group, zipFullPath, tmpProperties, uploadDestinations);

                // Help diagnose the upload failures
                if (!DoZipButNoUpload && !result && _engine != null && LastError != null)
                {
                    var ex = LastError;
                    while (ex.InnerException != null)
                        ex = ex.InnerException;
                }
            }
            return result;
        }

        private bool DoZipAndUpload(UploadGroup uploadGroup, string zipFullName, Dictionary<string, string> properties, List<UploadLocation> destinations)
        {
            var ok = false;
            if (DoZipButNoUpload)
            {
                // For Testing - Users can inspect the zip file for validity
                using (var zipFile = new FileStream(zipFullName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete))
                {
                    ok = CreateZipFile(uploadGroup.FileEntries, uploadGroup.Comment, zipFile);
                }
                return ok;
            }
            else
            {
                using (var zipFile = new FileStream(zipFullName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete))
                {
                    ok = CreateZipFile(uploadGroup.FileEntries, uploadGroup.Comment, zipFile);
                }

                var sentIt = false;
                if (ok)
                {
                    sentIt = TransferZip(zipFullName, destinations, properties, uploadGroup.HttpHeaders);
                }
                else
                {
                    ZipErrorCount++;
                }
                return ok && sentIt;
            }
        }

        private bool CreateZipFile(List<UploadFileManifest> fileList, string description, Stream zipStream)
        {
            zipProgressTotalSize = 0;
            // Create & populate Zip file
            Trace.TraceInformation("Creating zip file: '{0}'", description);
            TraceEx.Indent();
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            // ZipFile doesn't like concurrent access, so gate the number of simultaneous zips
            var ok = false;
            var watch = new Stopwatch();
            watch.Start();
            using (var concurrentUploadsGate = new Semaphore(Utils.MaxConcurrentZips, Utils.MaxConcurrentZips, "TicketDbg.ZipGate"))
            {
                try
                {
                    int iTries = 0;
                    const int loopAttemptDelay = 1000;
                    do
                    {
                        if (_engine != null) iTries++;
                    } while (!concurrentUploadsGate.WaitOne(loopAttemptDelay));

                    watch.Start();

                    using (var zipFile = new ZipArchive(zipStream, ZipArchiveMode.Update))
                    {
                        foreach (var entry in fileList)
                        {
                            if (Directory.Exists(entry.FullFilePath))
                            {
                                if (DirectoryEx.GetDirectorySize(entry.FullFilePath, 4) > 0)
                                {
                                    zipProgressTotalSize += (long)DirectoryEx.GetDirectorySize(entry.FullFilePath);
                                    zipFile.AddDirectory(entry.FullFilePath, Path.GetFileName(entry.FullFilePath));
                                }
                            }
                            else if (File.Exists(entry.FullFilePath) && FileEx.GetFileSize(entry.FullFilePath) > 0)
                            {
                                zipProgressTotalSize += (long)FileEx.GetFileSize(entry.FullFilePath);

                                zipFile.AddEntry(entry.FullFilePath);
                            }
                        }
                    }
                    watch.Stop();
                    Trace.TraceInformation("Zip operation finished. Time: {0}", watch.Elapsed.ToString(@"hh\:mm\:ss\.fff"));

                    ok = true;
                }
                catch (Exception ee)
                {
                    watch.Stop();
                    ee.TraceInformationException("Failed to create zip file. Time: {0}", watch.Elapsed.ToString(@"hh\:mm\:ss\.fff"));
                    ee.TraceWriteException();
                    ok = false;
                    LastError = ee;
                }
                finally
                {
                    concurrentUploadsGate.Release();
                }
            }
            TraceEx.Unindent();
            return ok;
        }

        public bool TransferZip(string zipFullPath, List<UploadLocation> destinations, Dictionary<string, string> properties, List<NameValuePair> httpHeaders)
        {
            var zipFileSize = FileEx.GetFileSize(zipFullPath);
            var ok = false;
            foreach (var location in destinations)
            {
                if (zipFileSize < Convert.ToUInt64(location.MaxFileSize))
                {
                    var server = location.ServerName;
                    if (String.IsNullOrEmpty(server))
                    {
                        Trace.TraceInformation("Unable to parse the server name from the upload url '{0}'.", location.Path);
                        continue;
                    }

                    ok = UploadToTicketTrack(zipFullPath, location.Path, properties, httpHeaders);
                    if (_engine != null && _engine.AbortIt) break;
                    if (ok)
                        break;
                }
            }
            if (!ok)
            {
                UploadErrorCount++;
            }
            return ok;
        }

        // Delegate function
        public uint UpdateUploadProgress(long TotalFileSize, long TotalBytesTransferred, long StreamSize, long StreamBytesTransferred, uint dwStreamNumber, uint dwCallbackReason, IntPtr hSourceFile, IntPtr hDestinationFile, IntPtr lpData)
        {
            try
            {
                if (_engine != null && _engine.AbortIt) return (uint)CallBackResults.Cancel;

                // We have to do this to prevent an overshoot if we have auto-uploaded parcels to do
                if (TotalFileSize == 0) return (uint)CallBackResults.Continue;
                if (_engine != null)
                {
                    int divisor = UploadGroups.Count;
                    if (divisor == 0) divisor = 1;
                    _engine.IncrementProgress(Engine.ProgressScale.Upload, (TotalBytesTransferred - uploadProgressState) * 100.0 / TotalFileSize / divisor);
                    uploadProgressState = TotalBytesTransferred;
                }
            }
            catch (Exception)
            {
            }
            return (uint)CallBackResults.Continue;
        }

        private bool UploadToTicketTrack(string uploadFullPath, string destinationPath, Dictionary<string, string> properties, List<NameValuePair> ticketHeaders)
        {
            uploadProgressState = 0;
            var ok = true;
            Trace.TraceInformation("Starting upload of {0} to {1}", uploadFullPath, destinationPath);
            TraceEx.Indent();
            long uploadSize = 0;
            Stopwatch watch = new Stopwatch();
            watch.Start();
            var headers = ticketHeaders.ToWebHeaderCollection();
            try
            {
                var fileInfo = new FileInfo(uploadFullPath);
                if (fileInfo.Length <= 0)
                    throw new FileFormatException(String.Format("Can't upload a zero length file: '{0}'", uploadFullPath));
                uploadSize = fileInfo.Length;
                if (destinationPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    ok = TransferViaHttp(uploadFullPath, destinationPath, properties, headers);
                }
                else if (destinationPath.StartsWith("ftp", StringComparison.OrdinalIgnoreCase))
                {
                    ok = TransferViaFtp(uploadFullPath, destinationPath, properties, headers);
                }
                else
                {
                    throw new ArgumentException(String.Format("Unknown protocol '{0}...'", destinationPath.Substring(0, 5)), "destinationPath");
                }
            }
            catch (Exception ee)
            {
                ee.TraceInformationException("Exception uploading file");
                ee.TraceWriteException();
                ok = false;
                LastError = ee;
            }

            watch.Stop();
            var elapsed = watch.Elapsed;
            if (ok)
            {
                Trace.TraceInformation("Upload time: {0}, rate: {1:#.0} B/sec", elapsed.ToString(@"hh\:mm\:ss\.fff"), uploadSize / elapsed.TotalSeconds);
            }
            TraceEx.Unindent();
            return ok;
        }

        private bool TransferViaHttp(string uploadFullPath, string destinationPath, Dictionary<string, string> properties, WebHeaderCollection headers)
        {
            // Create a request using a URL that can receive a post.
            var ok = true;
            var info = new FileInfo(uploadFullPath);

            // Craft the header bits of the upload
            byte[] beforeData, afterData;
            using (var bd = new StringWriter())
            {
                bd.Write("--{0}\r\n", Utils.UploadBoundary);
                bd.Write(
                    "content-disposition: form-data; name=\"upload\"; filename=\"{0}#{1}\"\r\n",
                    properties["SessionID"],
                    Path.GetFileName(uploadFullPath));
                bd.Write("Content-Type: application/x-{0}-upload", properties["Project"]);
                bd.Write("\r\n\r\n");
                beforeData = Encoding.UTF8.GetBytes(bd.ToString());
            }
            afterData = Encoding.UTF8.GetBytes(String.Format("\r\n--{0}--\r\n", Utils.UploadBoundary));
            var postStreamSize = info.Length;
            // Set up the request properties.
            var request = (HttpWebRequest)WebRequest.Create(destinationPath);
            request.Timeout = 45 * 1000 * 60 * 60; // 1x data read timeout ~ 45hrs (Def = 5 * 60 * 1000)
            request.AllowWriteStreamBuffering = false;
            request.Method = "POST";
            request.ContentType = String.Format("multipart/form-data; boundary={0}", Utils.UploadBoundary);
            request.ContentLength = beforeData.Length + postStreamSize + afterData.Length;
            request.UserAgent = String.Format("{0}/{1}", "RetailTicketDbg", Utils.GetAppVersion());
            request.KeepAlive = false;
            foreach (var item in headers.GetKeyValuePairs())
            {
                request.Headers.Add(Utils.TicketHeaderEncode(item.Key), Utils.TicketHeaderEncode(item.Value));
            }

            try
            {
                // Open the same file containing the message being posted to the server.
                using (var uploadFile = File.OpenRead(uploadFullPath))
                {
                    using (var requestStream = request.GetRequestStream())
                    {
                        long cbOutgoing = 0;
                        requestStream.WriteTimeout = 45 * 1000 * 60 * 60; // 1x data write timeout ~ 45hrs (Def = -1?)
                        requestStream.Write(beforeData, 0, beforeData.Length);
                        // I'd love to use FileStream::CopyTo, but size of 1M reduces
                        // the number of updates the progress bar gets, so make a compromise
                        // for now
                        int bytes;
                        var writeBuffer = new byte[1024 * 1024];
                        while ((bytes = uploadFile.Read(writeBuffer, 0, writeBuffer.Length)) != 0)
                        {
                            cbOutgoing += bytes;
                            requestStream.Write(writeBuffer, 0, bytes);

                            // Update progress for potential abort support
                            if (UpdateUploadProgress(postStreamSize, cbOutgoing, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == (uint)CallBackResults.Cancel)
                                break;
                        }
                        requestStream.Write(afterData, 0, afterData.Length);
                        requestStream.Flush();
                    }
                }
            }
            catch (Exception ee)
            {
                ee.TraceInformationException("Upload exception");
            }

            if (_engine != null && _engine.AbortIt)
                throw new Exception("User abort detected");
            // Send the request to the server and retrieve the
            // WebResponse object.
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ee)
            {
                ok = false;
                response = ee.Response;
                if (response == null)
                {
                    Trace.TraceInformation("Server Error: {0}. {1}.", ee.Status, ee.Title());
                    throw;
                }
            }

            var status = (HttpStatusCode)999;
            if (response != null)
            {

                status = ((HttpWebResponse)response).StatusCode;
                var reqString = "";
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8")))
                {
                    reqString = reader.ReadToEnd();
                }
                if (reqString != @"DONE")
                    ok = false;
                Trace.TraceInformation("Server Response: {0} {1}: '{2}'.", status.ToString("d"),
                    ((HttpWebResponse)response).StatusDescription, reqString);
                response.Close();
            }
            return ok;
        }

        private bool TransferViaFtp(string uploadFullPath, string destinationPath, Dictionary<string, string> properties, WebHeaderCollection headers)
        {
            var info = new FileInfo(uploadFullPath);
            long uploadSize = info.Length;
            var destination = destinationPath;
            var enableSSL = false;
            if (destination.StartsWith("ftps:", StringComparison.OrdinalIgnoreCase))
            {
                enableSSL = true;
                destination = "ftp" + destination.Substring(4);
            }
            // Get the object used to communicate with the server.
            // Use the convention that the upload account is anonymous
            var request = (FtpWebRequest)WebRequest.Create(destination + "/" + properties["File Guid"] + ".tmp");
            request.Timeout = 45 * 1000 * 60 * 60; // 1x data read timeout ~ 45hrs (Def = 5 * 60 * 1000)
            request.ReadWriteTimeout = 45 * 1000 * 60 * 60; // 1x data r/w timeout ~ 45hrs (Def = 5 * 60 * 1000)
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.ContentLength = uploadSize;
            request.Credentials = new NetworkCredential("anonymous", "anonymous@uploads.example");
            request.UseBinary = true;
            request.EnableSsl = enableSSL;
            request.KeepAlive = false;
            request.UsePassive = false;

            // Copy the contents of the file to the request stream.
            using (var uploadFile = File.OpenRead(uploadFullPath))
            {
                using (var requestStream = request.GetRequestStream())
                {
                    long cbOutgoing = 0;
                    requestStream.WriteTimeout = 45 * 1000 * 60 * 60; // 1x data write timeout ~ 45hrs (Def = -1?)
                    // I'd love to use FileStream::CopyTo, but size of 1M reduces
                    // the number of updates the progress bar gets, so make a compromise
                    // for now
                    int bytes;
                    var writeBuffer = new byte[1024 * 1024];
                    while ((bytes = uploadFile.Read(writeBuffer, 0, writeBuffer.Length)) != 0)
                    {
                        cbOutgoing += bytes;
                        requestStream.Write(writeBuffer, 0, bytes);

                        // Update progress for potential abort support
                        if (UpdateUploadProgress(uploadSize, cbOutgoing, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == (uint)CallBackResults.Cancel)
                            break;
                    }
                    requestStream.Flush();
                }
            }

            // Not sure why, but the upload can die, but I can still get a 'RES OK' from FTP server.
            if (_engine != null && _engine.AbortIt)
                return false;

            var response = (FtpWebResponse)request.GetResponse();

            // Display the status.
            Trace.TraceInformation("Server Response: {0} -- {1}", response.StatusCode, response.StatusDescription.TrimEnd());
            if (response.StatusCode == FtpStatusCode.ClosingData)
            {
                var request2 = (FtpWebRequest)WebRequest.Create(destination + "/" + properties["File Guid"] + ".tmp");
                request2.Timeout = 45 * 1000 * 60 * 60; // 1x data read timeout ~ 45hrs (Def = 5 * 60 * 1000)
                request2.ReadWriteTimeout = 45 * 1000 * 60 * 60; // 1x data r/w timeout ~ 45hrs (Def = 5 * 60 * 1000)
                request2.Method = WebRequestMethods.Ftp.Rename;
                request2.RenameTo = properties["File Guid"] + Path.GetExtension(uploadFullPath);
                request2.ContentLength = uploadSize;
                request2.Credentials = new NetworkCredential("anonymous", "anonymous@uploads.example");
                request2.UseBinary = true;
                request2.EnableSsl = enableSSL;
                using (var response2 = (FtpWebResponse)request2.GetResponse())
                {
                    using (response2.GetResponseStream())
                    {
                        // Do nothing...
                    }
                }
                return true;
            }

            return false;
        }

        private void WriteProcessorMetadata(string processorFullName, Guid fileGuid, string uploadFullName, string comment, string project, List<NameValuePair> headers, DateTime estimatedUploadTime)
        {
            if (_engine != null)
                SystemInformation = _engine.SystemInfo;

            // Cheesy XML file writing otherwise I'd use the serializer/deserializer
            using (var writer = FileEx.OpenWriter(processorFullName, FileMode.Create))
            {
                writer.AutoFlush = true;
                writer.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                writer.WriteLine(@"<!-- Generated at {0} by {1} -->", DateTime.Now.ToTicketDateTimeString(), "RetailTicketDbg");
                writer.WriteLine(@"<uploadFile guid=""{0}"">", Utils.XmlBodyEncode(fileGuid.ToString()));
                writer.WriteLine(@"  <dateUploaded>{0}</dateUploaded>", estimatedUploadTime.ToTicketDateTimeString());
                writer.WriteLine(@"  <http>");
                writer.WriteLine(@"    <contentType>application/x-{0}-upload</contentType>", Utils.XmlBodyEncode(project));
                writer.WriteLine(@"    <headers>");
                foreach (var kv in headers)
                {
                    writer.WriteLine(@"      <{0}>{1}</{0}>", kv.Name, Utils.XmlBodyEncode(kv.Value));
                }
                writer.WriteLine(@"    </headers>");
                writer.WriteLine(@"  </http>");
                if (SystemInformation != null)
                {
                    writer.WriteLine(@"  <hwinfo>");
                    writer.Write(SystemInformation.ToXmlChunk());
                    writer.WriteLine(@"  </hwinfo>");
                }
                // Overall processing instructions
                writer.WriteLine(@"  <file name=""{0}"" />", Utils.XmlBodyEncode(Path.GetFileName(uploadFullName)));

                writer.WriteLine(@"</uploadFile>");
            }
        }

    }
}
