/*
 * Collects a snapshot of the machine's hardware and OS details from the registry, WMI queries and
 * DXGI adapter enumeration into public fields, then renders the filled fields as XML element
 * lines. Gather runs each probe in turn inside its own try block that swallows any exception, so a
 * failing probe leaves its fields at their defaults while later probes still run. ToXmlChunk only
 * reads the fields and writes those holding a non-empty or non-zero value, so it is meant to be
 * called after Gather.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using SharpDX.DXGI;
using Debug = System.Diagnostics.Debug;

namespace TicketDbg
{
  /// <summary>
  /// Fields are plain public values: strings stay null when a probe fails, numbers stay zero, and
  /// RamChannels starts at 1 until the memory probe replaces it.
  /// </summary>
  class HardwareDetails
  {
    public string OSVersion;
    public string BiosVersion;
    public string BiosMake;
    public string HardwareMake;
    public string HardwareModel;
    public string MotherboardMake;
    public string MotherboardModel;

    /// <summary>
    /// Total installed memory in MiB, summed over every memory module the query returns.
    /// </summary>
    public uint SystemRam;
    public uint RamDimmCount;
    public uint RamType;
    /// <summary>
    /// Number of distinct bank labels seen across modules; left at 1 if the memory query fails
    /// before it is set.
    /// </summary>
    public byte RamChannels = 1;
    public uint RamSpeed;

    public string CpuName;
    public string CpuChipset;
    /// <summary>
    /// Clock speed in GHz, from the WMI MHz value divided by 1000.0.
    /// </summary>
    public double CpuSpeed;
    public double CpuMaxSpeed;
    /// <summary>
    /// Sum of logical processors across every processor object, not just the first.
    /// </summary>
    public uint CpuCount;
    public string CpuSocketDesignation;

    public string GpuChipset;
    public string GpuMake;
    public string GpuModel;
    public uint GpuHorizontalResolution;
    public uint GpuVerticalResolution;
    public byte GpuColorDepthBits;
    public uint GpuRefreshRate;
    /// <summary>
    /// Largest dedicated video memory of any DXGI adapter, in MiB.
    /// </summary>
    public uint GpuRam;
    public string GpuDriverVersion;
    public string GpuDxSdkVersion;

    public string HddModel;
    public string HddFirmwareVersion;
    public string HddInterface;
    /// <summary>
    /// Size of the physical disk behind the target drive, in whole GiB, truncated.
    /// </summary>
    public uint HddSize;

    public TimeSpan GatherDuration;

    /// <summary>
    /// Fills the fields from the live system; targetDrive is any path on the drive to describe, or
    /// null or empty for the working directory. CpuCount and RamDimmCount accumulate, and the
    /// first-item checks test them for zero, so a second call on the same instance adds onto the
    /// earlier totals.
    /// </summary>
    public void Gather(string targetDrive)
    {
      var stopWatch = System.Diagnostics.Stopwatch.StartNew();

      var osProductName = RegistryEx.GetValue(
        "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
        "ProductName",
        "Unknown Windows Version");
      var osBuildLab = RegistryEx.GetValue(
        "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
        "BuildLabEx",
        "Unknown Windows Release");
      // The third argument of each registry lookup is the text used when the value can't be read.
      OSVersion = string.Format("{0} - {1}", osProductName, osBuildLab);

      try
      {
        using (var searcher = new ManagementObjectSearcher("select * from Win32_BIOS"))
        using (var collection = searcher.Get())
        {
          foreach (ManagementObject obj in collection)
          {
            using (obj)
            {
              // Only the first BIOS object is used; the break ends the loop after it. A null
              // property makes the cast-and-Trim throw, which the catch absorbs, keeping any
              // fields already assigned.
              BiosMake = ((string)obj["Manufacturer"]).Trim();
              BiosVersion = ((string)obj["Version"]).Trim() + " " + ((string)obj["Description"]).Trim();
              break;
            }
          }
        }
      }
      catch (Exception) { } // couldn't get it

      try
      {
        using (var searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))
        using (var collection = searcher.Get())
        {
          foreach (ManagementObject obj in collection)
          {
            using (obj)
            {
              HardwareMake = ((string)obj["Manufacturer"]).Trim();
              HardwareModel = ((string)obj["Model"]).Trim();
              break;
            }
          }
        }
      }
      catch (Exception) { } // couldn't get it

      try
      {
        using (var searcher = new ManagementObjectSearcher("select Manufacturer,Product from Win32_BaseBoard"))
        using (var collection = searcher.Get())
        {
          foreach (ManagementObject obj in collection)
          {
            using (obj)
            {
              MotherboardMake = ((string)obj["Manufacturer"]).Trim();
              MotherboardModel = ((string)obj["Product"]).Trim();
              break;
            }
          }
        }
      }
      catch (Exception) { } // couldn't get it

      try
      {
        using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
        using (var collection = searcher.Get())
        {
          foreach (ManagementObject obj in collection)
          {
            using (obj)
            {
              // Name, speed and socket come from the first processor only, since CpuCount is zero
              // only before the first pass adds to it.
              if (CpuCount == 0)
              {
                CpuName = ((string)obj["Name"]).Trim();
                CpuChipset = ((string)obj["Description"]).Trim();
                // For example a CurrentClockSpeed of 3600 becomes 3.6.
                CpuSpeed = (uint)obj["CurrentClockSpeed"] / 1000.0;
                CpuMaxSpeed = (uint)obj["MaxClockSpeed"] / 1000.0;
                CpuSocketDesignation = ((string)obj["SocketDesignation"]).Trim();
              }
              CpuCount += (uint)obj["NumberOfLogicalProcessors"];
            }
          }
        }
      }
      catch (Exception) { } // couldn't get it

      try
      {
        // VideoProcessor is also known as chipset
        using (var searcher = new ManagementObjectSearcher("select * from Win32_VideoController where Availability = 3"))
        using (var collection = searcher.Get())
        {
          foreach (ManagementObject obj in collection)
          {
            using (obj)
            {
              // Details come from the first controller that yields a non-empty VideoProcessor; if
              // a controller reports none, GpuChipset stays null and the next controller
              // overwrites all of these fields.
              if (String.IsNullOrEmpty(GpuChipset))
              {
                // The null-conditional Trim lets these two properties be absent without throwing,
                // unlike Description and DriverVersion.
                GpuChipset = ((string)obj["VideoProcessor"])?.Trim();
                GpuMake = ((string)obj["AdapterCompatibility"])?.Trim();
                GpuModel = ((string)obj["Description"]).Trim();
                GpuHorizontalResolution = (uint)obj["CurrentHorizontalResolution"];
                GpuVerticalResolution = (uint)obj["CurrentVerticalResolution"];
                GpuColorDepthBits = Convert.ToByte(obj["CurrentBitsPerPixel"]);
                GpuRefreshRate = (uint)obj["CurrentRefreshRate"];
                GpuDriverVersion = ((string)obj["DriverVersion"]).Trim();
              }
            }
          }
        }

        // GpuRam comes only from DXGI, not from the WMI pass; this runs inside the same try, so a
        // WMI failure above skips it too.
        using (var factory = new Factory1())
        {
          foreach (var adapter in factory.Adapters)
          using (adapter)
          {
            var desc = adapter.Description;
            // Bytes to MiB with integer division, e.g. 4294967296 becomes 4096; across adapters
            // the largest value is kept.
            long totalVram = (long)desc.DedicatedVideoMemory / 1024 / 1024;
            if (totalVram > GpuRam)
            {
              GpuRam = (uint)totalVram;
            }
          }
        }
      }
      catch (Exception) { } // couldn't get it

      // With the empty fallback, ToXmlChunk omits the element when the key is missing.
      GpuDxSdkVersion = RegistryEx.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\DirectX",
        "SDKVersion", "");

      try
      {
        using (var searcher = new ManagementObjectSearcher("select * from Win32_PhysicalMemory"))
        {
          ulong totalCapacity = 0;
          using (var collection = searcher.Get())
          {
            // Bank labels are compared case-insensitively after trimming, so labels differing only
            // in case count once.
            var bankSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject obj in collection)
            {
              using (obj)
              {
                // Type and speed come from the first module only; RamDimmCount is still zero
                // during that first pass because it is incremented after the using block.
                if (RamDimmCount == 0)
                {
                  // If SMBIOSMemoryType can't be read this way, RamType stays 0 and the rest of
                  // the memory probe carries on.
                  try { RamType = (uint)obj["SMBIOSMemoryType"]; }
                  catch (ManagementException) { }
                  RamSpeed = (uint)obj["Speed"];
                }
                totalCapacity += (ulong)obj["Capacity"];
                bankSet.Add(((string)obj["BankLabel"]).Trim());
              }
              RamDimmCount += 1;
            }
            // Convert.ToByte throws above 255 distinct labels, which the outer catch absorbs,
            // leaving RamChannels unchanged.
            RamChannels = Convert.ToByte(bankSet.Count);
          }
          // For example two modules of 8589934592 bytes sum to 17179869184, which divided twice by
          // 1024 gives 16384.
          SystemRam = (uint)(totalCapacity / 1024 / 1024);
        }
      }
      catch (Exception) { } // couldn't get it

      try
      {
        if (string.IsNullOrEmpty(targetDrive))
        {
          // if data drive not specified, assume working directory
          targetDrive = Environment.CurrentDirectory;
        }
        // GetPathRoot reduces "C:\Data\x.dmp" to "C:\", and trimming backslashes leaves "C:", the
        // form used in the Win32_LogicalDisk.DeviceID key below.
        targetDrive = Path.GetPathRoot(targetDrive).Trim('\\');
        // Backslashes and single quotes are escaped so the drive text can sit inside the quoted
        // WQL literal.
        var escapedDrive = targetDrive.Replace("\\", "\\\\").Replace("'", "\\'");
        using (var searcher =
          new ManagementObjectSearcher(
            @"ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + escapedDrive +
            "'} WHERE ResultClass=Win32_DiskPartition")
        )
        {
          // The lookup walks two WMI associations: logical disk to its partitions, then each
          // partition to its physical disk.
          using (var partitions = searcher.Get())
          foreach (ManagementBaseObject partition in partitions)
          {
            using (partition)
            {
              // associate partitions with disks
              using (
                var hddSearcher =
                  new ManagementObjectSearcher(
                    @"ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] +
                    @"'} WHERE ResultClass=Win32_DiskDrive")
                )
              {
                using (var drives = hddSearcher.Get())
                foreach (var drivePartition in drives)
                {
                  using (drivePartition)
                  {
                    HddModel = (string)drivePartition["Model"];
                    HddFirmwareVersion = (string)drivePartition["FirmwareRevision"];
                    HddInterface = (string)drivePartition["InterfaceType"];
                    HddSize = (uint)((ulong)drivePartition["Size"] / 1024 / 1024 / 1024);
                    // The break stops after the first disk of a partition, but the outer loop
                    // still visits every partition, so the last partition's disk supplies the
                    // final values; e.g. 500107862016 bytes gives an HddSize of 465.
                    break;
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception) { } // couldn't get it

      stopWatch.Stop();
      // The duration covers every probe, including ones that failed.
      GatherDuration = stopWatch.Elapsed;
    }

    /// <summary>
    /// Returns one line per populated field, each indented four spaces and ended with CRLF, with no
    /// enclosing root element; strings pass through Utils.XmlBodyEncode while numbers are written
    /// as they are.
    /// </summary>
    public string ToXmlChunk()
    {
      var chunks = new StringBuilder(1024);
      if (!String.IsNullOrWhiteSpace(OSVersion))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "OSVersion", Utils.XmlBodyEncode(OSVersion));
      }
      if (!String.IsNullOrWhiteSpace(BiosVersion))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "BiosVersion", Utils.XmlBodyEncode(BiosVersion));
      }
      if (!String.IsNullOrWhiteSpace(BiosMake))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "BiosMake", Utils.XmlBodyEncode(BiosMake));
      }

      if (!String.IsNullOrWhiteSpace(HardwareMake))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "HardwareMake", Utils.XmlBodyEncode(HardwareMake));
      }
      if (!String.IsNullOrWhiteSpace(HardwareModel))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "HardwareModel", Utils.XmlBodyEncode(HardwareModel));
      }
      if (!String.IsNullOrWhiteSpace(MotherboardMake))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "MotherboardMake", Utils.XmlBodyEncode(MotherboardMake));
      }
      if (!String.IsNullOrWhiteSpace(MotherboardModel))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "MotherboardModel", Utils.XmlBodyEncode(MotherboardModel));
      }

      if (SystemRam != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "SystemRam", SystemRam);
      }
      // The four memory details are written together whenever any module was counted, so RamType,
      // RamChannels and RamSpeed can appear as 0.
      if (RamDimmCount != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "RamDimmCount", RamDimmCount);
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "RamType", RamType);
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "RamChannels", RamChannels);
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "RamSpeed", RamSpeed);
      }

      if (!String.IsNullOrWhiteSpace(CpuName))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "CpuName", Utils.XmlBodyEncode(CpuName));
      }
      if (!String.IsNullOrWhiteSpace(CpuChipset))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "CpuChipset", Utils.XmlBodyEncode(CpuChipset));
      }
      if (!String.IsNullOrWhiteSpace(CpuSocketDesignation))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "CpuSocketDesignation", Utils.XmlBodyEncode(CpuSocketDesignation));
      }
      // NaN is excluded separately because it compares unequal to zero; AppendFormat uses the
      // current culture, so 3.6 may be written as 3,6 under some locales.
      if (CpuSpeed != 0 && !double.IsNaN(CpuSpeed))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "CpuSpeed", CpuSpeed);
      }
      if (CpuMaxSpeed != 0 && !double.IsNaN(CpuMaxSpeed))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "CpuMaxSpeed", CpuMaxSpeed);
      }
      if (CpuCount != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "CpuCount", CpuCount);
      }

      if (!String.IsNullOrWhiteSpace(GpuChipset))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuChipset", Utils.XmlBodyEncode(GpuChipset));
      }
      if (!String.IsNullOrWhiteSpace(GpuMake))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuMake", Utils.XmlBodyEncode(GpuMake));
      }
      if (!String.IsNullOrWhiteSpace(GpuModel))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuModel", Utils.XmlBodyEncode(GpuModel));
      }
      if (GpuHorizontalResolution != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuHorizontalResolution", GpuHorizontalResolution);
      }
      if (GpuVerticalResolution != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuVerticalResolution", GpuVerticalResolution);
      }
      if (GpuColorDepthBits != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuColorDepthBits", GpuColorDepthBits);
      }
      if (GpuRefreshRate != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuRefreshRate", GpuRefreshRate);
      }
      if (GpuRam != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuRam", GpuRam);
      }
      if (!String.IsNullOrWhiteSpace(GpuDriverVersion))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuDriverVersion", Utils.XmlBodyEncode(GpuDriverVersion));
      }
      if (!String.IsNullOrWhiteSpace(GpuDxSdkVersion))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "GpuDxSdkVersion", Utils.XmlBodyEncode(GpuDxSdkVersion));
      }

      if (!String.IsNullOrWhiteSpace(HddModel))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "HddModel", Utils.XmlBodyEncode(HddModel));
      }
      if (!String.IsNullOrWhiteSpace(HddFirmwareVersion))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "HddFirmwareVersion", Utils.XmlBodyEncode(HddFirmwareVersion));
      }
      if (!String.IsNullOrWhiteSpace(HddInterface))
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "HddInterface", Utils.XmlBodyEncode(HddInterface));
      }
      if (HddSize != 0)
      {
        chunks.AppendFormat("    <{0}>{1}</{0}>\r\n", "HddSize", HddSize);
      }

      return chunks.ToString();
    }

  }
}
