/*
 * Records the loaded modules of a process and saves them as a text listing and an XML file.
 * TryCreateFromProcessModule builds one ModuleDetails per ProcessModule, hashing the module's file
 * through GetMd5Hash with an MD5 instance the caller supplies, and copying its version resource
 * into a SystemVersion. SaveModulesList writes each module in the "m" text form, then hands the
 * same list to SaveVersionXml, which writes it next to the text file with an .xml extension.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace TicketDbg
{
    [DataContract]
    public class ModuleDetails
    {
        /// <summary>
        /// Creates from a ProcessModule, trapping/tracing any errors.
        /// </summary>
        /// <param name="module">A ProcessModule instance.</param>
        /// <returns></returns>
        public static ModuleDetails TryCreateFromProcessModule(ProcessModule module, MD5 md5Instance)
        {
            // Stays null if any step below throws, so callers get null rather than an exception
            // and must skip null entries before saving a list.
            ModuleDetails md = null;
            try
            {
                // An unreadable module file makes GetMd5Hash throw, and a negative
                // ModuleMemorySize makes Convert.ToUInt32 throw OverflowException; both land in
                // the catch below. FileModifiedTime is not assigned here, so it keeps the default
                // DateTime value.
                md = new ModuleDetails {
                    BaseAddress = (ulong)module.BaseAddress.ToInt64(),
                    FullPath = module.FileName,
                    ModuleFileName = Path.GetFileName(module.FileName),
                    ModuleSymbolName = module.ModuleName,
                    Size = Convert.ToUInt32(module.ModuleMemorySize),                    
                    VersionBlock = new SystemVersion(module.FileVersionInfo),
                    Md5Hash = GetMd5Hash(module.FileName, md5Instance)
                };
            }
            catch (Exception x)
            {
                Trace.TraceError("Unknown exception while loading module information: {0}", x);
            }
            return md;
        }

        

        [DataMember]
        public string FullPath { get; private set; }
        [DataMember]
        public string ModuleFileName {get; set;}
        [DataMember]
        public string ModuleSymbolName { get; private set; }
        [DataMember]
        public DateTime FileModifiedTime { get; private set; }
        [DataMember]
        public UInt64 BaseAddress { get; private set; }
        [DataMember]
        public UInt32 Size { get; private set; }
        [DataMember]
        public string Md5Hash { get; private set; }
        [DataMember]
        public SystemVersion VersionBlock { get; private set; }

        /// <summary>
        /// Formats starting with "f" (any case) give a two-line name-and-path form, with "f*"
        /// adding a *** marker after the name. Formats starting with "m" give the full labelled
        /// listing. Any other format returns an empty string, and a null format throws because
        /// StartsWith is called on it.
        /// </summary>
        public string ToString(string format)
        {
            StringBuilder sb = new StringBuilder(80);

            if(format.StartsWith("f", StringComparison.OrdinalIgnoreCase))
            {
                if(format.Equals("f*", StringComparison.OrdinalIgnoreCase))
                    sb.AppendFormat("{0}: ***\r\n", ModuleSymbolName);
                else
                    sb.AppendFormat("{0}:\r\n", ModuleSymbolName);

                sb.AppendFormat("  {0}\r\n", FullPath);
            }
            else if(format.StartsWith("m", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendFormat("{0}:\r\n", ModuleSymbolName);
                // {0,-24} pads each label to 24 columns, left-aligned, so the values line up in
                // one column.
                sb.AppendFormat("  {0,-24} {1}\r\n", "Full Path:", FullPath);
                sb.AppendFormat("  {0,-24} {1}\r\n", "Module File Name:", ModuleFileName);
                sb.AppendFormat("  {0,-24} {1}\r\n", "MD5 hash:", Md5Hash);
                // The end address is BaseAddress + Size; for example, a base of 0x10000000 and a
                // size of 4096 gives an end of 0x10001000.
                sb.AppendFormat("  {0,-24} {1}\r\n", "Address:", string.Format(new CustomFormatting(), "0x{0:X8`} - 0x{1:X8`} ({2:#,0} bytes)", BaseAddress, BaseAddress + Size, Size));
                // VersionBlock can be null, and each version string that is null or empty is left
                // out rather than printed as a blank line.
                if(VersionBlock != null)
                {
                    if(!string.IsNullOrEmpty(VersionBlock.FileVersion))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "File Version:", VersionBlock.FileVersion);
                    if(!string.IsNullOrEmpty(VersionBlock.ProductVersion))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "Product Version:", VersionBlock.ProductVersion);
                    if(!string.IsNullOrEmpty(VersionBlock.CompanyName))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "Company:", VersionBlock.CompanyName);
                    if(!string.IsNullOrEmpty(VersionBlock.ProductName))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "Product Name:", VersionBlock.ProductName);
                    if(!string.IsNullOrEmpty(VersionBlock.FileDescription))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "File Description:", VersionBlock.FileDescription);
                    if(!string.IsNullOrEmpty(VersionBlock.LegalCopyright))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "Copyright:", VersionBlock.LegalCopyright);
                    if(!string.IsNullOrEmpty(VersionBlock.Comments))
                        sb.AppendFormat("  {0,-24} {1}\r\n", "Comments:", VersionBlock.Comments);
                }
            }

            return sb.ToString();
        }

        public static void SaveModulesList(IReadOnlyList<ModuleDetails> modules, string outputFolderPath)
        {
            string fname = PathEx.Combine(outputFolderPath, "modules.original.txt");
            // Runs before the writer below opens the file with FileMode.Create, which replaces any
            // existing content.
            FileEx.CreateBackup(fname);

            using(StreamWriter sw = FileEx.OpenWriter(fname, FileMode.Create))
            {
                sw.AutoFlush = true;
                // A null entry in the list throws here, because ToString is called on it.
                foreach(ModuleDetails detail in modules)
                    sw.WriteLine(detail.ToString("m"));
            }

            SaveVersionXml(modules, PathEx.ChangeExtension(fname, ".xml"));
        }

        private static void SaveVersionXml(IEnumerable<ModuleDetails> moduleList, string outputPath)
        {
            DataContractSerializer ser = new DataContractSerializer(typeof(List<ModuleDetails>));

            using(XmlTextWriter outputWriter = new XmlTextWriter(new StreamWriter(outputPath)))
            {
                outputWriter.Formatting = Formatting.Indented;
                // The stylesheet instruction and the timestamp comment are written before the
                // serialized list, so both appear at the top of the XML file.
                outputWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"http://tools.example/ticketdbg/modules_v2.xsl\"");
                outputWriter.WriteComment(" Created on " + CustomExtensions.TicketDbgExtensions.ToTicketDateTimeString(DateTime.Now) + " ");
                ser.WriteObject(outputWriter, moduleList);
                outputWriter.Flush();
            }
        }

        public static string GetMd5Hash(string filePath, MD5 md5Instance)
        {
            // FileShare.Read lets other readers keep the file open, but opening fails if another
            // handle has write access; that exception propagates to the caller.
            using(FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // BitConverter gives dash-separated uppercase pairs, for example bytes 0xAB,0x01
                // become "AB-01". Removing the dashes and lowercasing turns that into "ab01", so a
                // 16-byte MD5 result becomes 32 lowercase hex characters.
                return BitConverter.ToString(md5Instance.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }
    }

    /// <summary>
    /// Holds the string fields of a file version resource; its parameterless constructor leaves
    /// every field null.
    /// </summary>
    public class SystemVersion
    {        
        public string Comments;
        public string CompanyName;
        public string FileDescription;
        public string FileVersion;
        public string InternalName;
        public string LegalCopyright;
        public string LegalTrademarks;
        public string ProductName;
        public string ProductVersion;

        public SystemVersion()
        {
        }

        /// <summary>
        /// Copies the nine strings as they are. Any of them can be null when the resource lacks
        /// that entry, and ToString("m") treats null the same as empty.
        /// </summary>
        public SystemVersion(FileVersionInfo fv)
        {
            Comments = fv.Comments;
            CompanyName = fv.CompanyName;
            FileDescription = fv.FileDescription;
            FileVersion = fv.FileVersion;
            InternalName = fv.InternalName;
            LegalCopyright = fv.LegalCopyright;
            LegalTrademarks = fv.LegalTrademarks;
            ProductName = fv.ProductName;
            ProductVersion = fv.ProductVersion;
        }        
    }
}
