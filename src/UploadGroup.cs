using System;
using System.Collections.Generic;
using System.IO;
using CustomExtensions;

namespace TicketDbg
{
    class UploadGroup
    {
        // Sub properties
        public bool IsPrimaryParcel { get { return Type == ParcelType.Primary; } }
        public ParcelType Type { get; set; }
        public string Comment { get; set; }
        public Guid FileGuid { get; set; }
        public DateTime EstimatedUploadTime { get; set; }
        public List<UploadFileManifest> FileEntries { get; set; }
        public List<NameValuePair> HttpHeaders { get; set; }
        public string DirectoryName { get; set; }
        public string RootDirectory { get; set; }

        public UploadGroup(string rootDirectory, string dirname, string uploadComment, ParcelType type)
        {
            Type = type;
            Comment = uploadComment;
            FileGuid = Guid.NewGuid();
            EstimatedUploadTime = DateTime.Now;
            FileEntries = new List<UploadFileManifest>();
            RootDirectory = rootDirectory;
            DirectoryName = dirname;
            int index = 1;
            while (Directory.Exists(Path.Combine(RootDirectory, DirectoryName)))
            {
                DirectoryName = dirname + index.ToString("00");
                index++;
            }
            // Create a 2x directories for zipping
            Directory.CreateDirectory(PathEx.Combine(RootDirectory, DirectoryName));
            Directory.CreateDirectory(PathEx.Combine(RootDirectory, DirectoryName, DirectoryName));
            InsertIntoManifest(PathEx.Combine(RootDirectory, DirectoryName, DirectoryName));
        }

        public void AddFile(string fullPath)
        {
            var baseName = Path.GetFileName(fullPath);
            try
            {
                FileEx.StripRO(fullPath);
                if (baseName.Equals("processing.metadata.xml", StringComparison.OrdinalIgnoreCase))
                {
                    // Special case for a file which must remain in root
                    File.Copy(fullPath, PathEx.Combine(RootDirectory, DirectoryName, baseName), true);
                    File.Copy(fullPath, PathEx.Combine(RootDirectory, DirectoryName, DirectoryName, baseName), true);
                    InsertIntoManifest(PathEx.Combine(RootDirectory, DirectoryName, baseName));
                }
                else if (baseName.Equals("tt.TicketTrack.log", StringComparison.OrdinalIgnoreCase)) 
                {
                    File.Copy(fullPath, PathEx.Combine(RootDirectory, DirectoryName, DirectoryName, baseName), true);
                }
                else if (baseName.Equals("tt.instructionResponse.txt", StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(fullPath, PathEx.Combine(RootDirectory, DirectoryName, DirectoryName, baseName));
                }
                else if (baseName.Equals("tt.instructionRequest.txt", StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(fullPath, PathEx.Combine(RootDirectory, DirectoryName, DirectoryName, baseName));
                }
                else
                {
                    if (Directory.Exists(fullPath))
                    {
                        try
                        {
                            Directory.Move(fullPath, PathEx.Combine(RootDirectory, DirectoryName, baseName));
                        }
                        catch (IOException)
                        {
                            DirectoryEx.CopyDirectory(fullPath, PathEx.Combine(RootDirectory, DirectoryName, baseName));
                        }
                    }
                    else
                    {
                        // Move the file into place, if we can, else make the best of it
                        try
                        {
                            File.Move(fullPath, PathEx.Combine(RootDirectory, DirectoryName, baseName));
                        }
                        catch (IOException)
                        {
                            File.Copy(fullPath, PathEx.Combine(RootDirectory, DirectoryName, baseName), true);
                        }
                    }
                    InsertIntoManifest(PathEx.Combine(RootDirectory, DirectoryName, baseName));
                }
            }
            catch (IOException ee)
            {
                ee.TraceErrorException("Parcel AddFile failure on '{0}'", baseName);
            }
            catch (Exception ee)
            {
                ee.TraceErrorException("Parcel AddFile failure on '{0}'", baseName);
            }
        }

        private void InsertIntoManifest(string fullPath)
        {
            var newUploadFile = new UploadFileManifest();
            newUploadFile.FullFilePath = fullPath;
            var extension = Path.GetExtension(fullPath);
            var baseName = Path.GetFileNameWithoutExtension(fullPath);
            var baseFile = Path.GetFileName(fullPath);
            newUploadFile.FileDescription = "Additional File";
            if (extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".mdmp", StringComparison.OrdinalIgnoreCase))
                newUploadFile.FileDescription = "Crash Dump";
            else if (baseName.Equals("screenshot", StringComparison.OrdinalIgnoreCase))
                newUploadFile.FileDescription = "Screen Shot";
            else if (baseFile.Equals("processing.metadata.xml", StringComparison.OrdinalIgnoreCase))
                newUploadFile.FileDescription = "Ticket Track Processor File";
            else if (baseName.StartsWith("tt.", StringComparison.OrdinalIgnoreCase))
                newUploadFile.FileDescription = "Ticket Track Internal File";
            else if (baseName.Equals("crash_info", StringComparison.OrdinalIgnoreCase) 
                || baseName.Equals("ticket_info", StringComparison.OrdinalIgnoreCase))
                    newUploadFile.FileDescription = "Ticket Info Details";
            FileEntries.AddUnique(newUploadFile);
        }
    }
}
