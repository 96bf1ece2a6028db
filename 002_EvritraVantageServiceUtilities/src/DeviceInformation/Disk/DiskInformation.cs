using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace Evritra.VantageService.Utilities.DeviceInformation.Disk
{
    /// <summary>
    /// One partition of a physical disk; a DriveLetter of 0 means it has no letter.
    /// </summary>
    public class Partition
    {
        /// <summary>
        /// Gets the index of the partition.
        /// </summary>
        public uint Index { get; internal set; }

        /// <summary>
        /// Gets the size in bytes.
        /// </summary>
        public ulong Size { get; internal set; }

        /// <summary>
        /// Gets the letter on Windows system contains its folder structure.
        /// </summary>
        public char DriveLetter { get; internal set; }

        /// <summary>
        /// Gets the avaliable space in bytes.
        /// </summary>
        public ulong AvaliableSize { get; internal set; }
    }

    /// <summary>
    /// Physical disk information class.
    /// </summary>
    public class PhyDisk
    {
        /// <summary>
        /// Gets or sets the disk manufacturer.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets the disk model, the manufacturer should be part of model string.
        /// </summary>
        public string Model { get; internal set; }

        /// <summary>
        /// Gets the serial number (In IDE/SATA disk is model number, for memory card is
        /// the OEM ProductSerialNumber).
        /// </summary>
        public string SerialNumber { get; internal set; }

        /// <summary>
        /// Gets the path of the disk.
        /// </summary>
        public string Path { get; internal set; }

        /// <summary>
        /// Gets the bus/interface (IDE/SATA/NVMe/eMMC/UFS, etc.) that the disk using.
        /// </summary>
        public DiskBusType BusType { get; internal set; }

        /// <summary>
        /// Gets a string specify the media type, e.g, SSD, HDD, SAS, etc.
        /// </summary>
        public string MediaType { get; internal set; }

        /// <summary>
        /// Gets the DriveType taken from the disk's partitions that have a drive letter.
        /// </summary>
        public DriveType DriveType { get; internal set; }

        /// <summary>
        /// Gets the size in bytes.
        /// </summary>
        public ulong Size { get; internal set; }

        /// <summary>
        /// Gets the avaliable space in bytes from our partition list.
        /// </summary>
        public ulong AvaliableSize { get; internal set; }

        /// <summary>
        /// Gets a list all the partitions in current disk.
        /// </summary>
        public List<Partition> Partitions { get; internal set; }

        public override string ToString()
        {
            // Lists every disk field and then one block per partition, each line starting with
            // CRLF.
            string partitionsDump = $"\r\nManufacturer:   {this.Manufacturer}" +
                $"\r\nModel:          {this.Model}" +
                $"\r\nSerialNumber:   {this.SerialNumber}" +
                $"\r\nPath:           {this.Path}" +
                $"\r\nBusType:        {this.BusType}" +
                $"\r\nMediaType:      {this.MediaType}" +
                $"\r\nDriveType:      {this.DriveType}" +
                $"\r\nSize:           {this.Size}" +
                $"\r\nAvaliableSize:  {this.AvaliableSize}" +
                $"\r\nPartitions:\r\n";
            if (this.Partitions != null)
            {
                foreach (Partition partition in this.Partitions)
                {
                    partitionsDump += $"\r\n                Index:      {partition.Index}" +
                        $"\r\n                Letter:     {partition.DriveLetter}" +
                        $"\r\n                FreeSize:   {partition.AvaliableSize}" +
                        $"\r\n                Size:       {partition.Size}\r\n";
                }
            }

            return partitionsDump;
        }
    }

    /// <summary>
    /// Implementation on Disk Information API.
    /// </summary>
    public class DiskInformation : IDiskInformation
    {
        private const string MsftDisk = "SELECT Path, Number, ObjectId FROM MSFT_Disk";

        /// <summary>
        /// Shared scope for the MSFT_PhysicalDisk and partition queries.
        /// </summary>
        private static readonly ManagementScope WindowsStorage = new ("ROOT\\Microsoft\\Windows\\Storage");

        public PhyDisk[] FetchPhysicalDisks()
        {
            List<PhyDisk> phyDisks = new ();

            EnumerateRecords(
                new ManagementScope("ROOT\\Microsoft\\Windows\\Storage"),
                MsftDisk,
                disk => FetchDiskInfo(disk, phyDisks));

            return phyDisks.ToArray();
        }

        private static bool FetchDiskInfo(ManagementBaseObject disk, List<PhyDisk> phyDisks)
        {
            // Splits the device path on '#' and drops empty parts. The disk path must have at
            // least three such parts, or indexing throws.
            string[] temp = disk["Path"].ToString().Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

            // Example: "\\?\scsi#disk&ven_x#4&abc#{guid}" becomes "SCSI\DISK&VEN_X\4&ABC", the
            // form used by Win32_DiskDrive.PNPDeviceID.
            PhyDisk phyDisk = new ()
            {
                Path = $"{temp[0].Replace("\\\\?\\", string.Empty)}\\{temp[1]}\\{temp[2]}".ToUpperInvariant(),
                Partitions = new List<Partition>()
            };

            // Backslashes and quotes are escaped so the path can sit inside a quoted WQL string.
            string searchString = phyDisk.Path.Replace("\\", "\\\\").Replace("'", "\\'");

            // A null scope makes the searcher use its default namespace, root\cimv2, where
            // Win32_DiskDrive lives.
            EnumerateRecords(
                null,
                $"SELECT Model FROM Win32_DiskDrive WHERE PNPDeviceID = '{searchString}'",
                item => FetchModelInfo(item, phyDisk));

            // MSFT_Disk.Number is matched against MSFT_PhysicalDisk.DeviceId.
            EnumerateRecords(
                WindowsStorage,
                $"SELECT MediaType,BusType,SerialNumber,Size FROM MSFT_PhysicalDisk WHERE DeviceId = '{disk["Number"]}'",
                item => FetchPhysicalDiskInfo(item, phyDisk));

            // Every disk-to-partition link on the system is read for each disk; FetchPartitionInfo
            // keeps only the links whose disk ObjectId matches this one.
            EnumerateRecords(
                WindowsStorage,
                "Select * from MSFT_DiskToPartition",
                item => FetchPartitionInfo(item, phyDisk, disk["ObjectId"].ToString()));

            phyDisks.Add(phyDisk);
            return true;
        }

        /// <summary>
        /// Stops as soon as the processor returns false; returning true continues with the next
        /// record.
        /// </summary>
        private static void EnumerateRecords(ManagementScope scope, string queryString, Func<ManagementBaseObject, bool> processor)
        {
            WqlObjectQuery query = new (queryString);
            using ManagementObjectSearcher searcher = new (scope, query);
            using ManagementObjectCollection obejctCollection = searcher.Get();
            foreach (ManagementBaseObject record in obejctCollection)
            {
                if (!processor(record))
                {
                    return;
                }
            }
        }

        private static bool FetchModelInfo(ManagementBaseObject item, PhyDisk disk)
        {
            // Manufacturer is always set to empty; the maker, if known, is only part of Model.
            disk.Manufacturer = string.Empty;
            disk.Model = item["Model"] as string;

            // Only one PnpDevice information
            return false;
        }

        private static bool FetchPhysicalDiskInfo(ManagementBaseObject item, PhyDisk disk)
        {
            // MediaType holds the name of the DiskMediaType enum value; "Unspecified" may later be
            // replaced with the drive type.
            disk.MediaType = ((DiskMediaType)item["MediaType"]).ToString();
            disk.BusType = (DiskBusType)item["BusType"];
            disk.SerialNumber = item["SerialNumber"] as string;
            disk.Size = (ulong)item["Size"];
            // Reset here because FetchPartitionInfo adds each lettered partition's free space to
            // it.
            disk.AvaliableSize = 0;
            return true;
        }

        private static bool FetchPartitionInfo(ManagementBaseObject record, PhyDisk disk, string diskId)
        {
            using ManagementObject diskRecord = new (new ManagementPath(record["Disk"].ToString()));
            // Link records that belong to other disks are skipped but do not stop the enumeration.
            if (!diskId.Equals(diskRecord["ObjectId"].ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            using ManagementObject partitionRecord = new (new ManagementPath(record["Partition"].ToString()));
            bool? isHidden = (bool?)partitionRecord["IsHidden"];

            // Hidden partitions are left out of both the list and the free-space total.
            if (isHidden.HasValue && isHidden.Value)
            {
                return true;
            }

            Partition partition = new ()
            {
                AvaliableSize = 0,
                Index = (uint)partitionRecord["PartitionNumber"],
                Size = (ulong)partitionRecord["Size"],
                DriveLetter = (char)partitionRecord["DriveLetter"]
            };

            // Only partitions with a drive letter can be opened as a DriveInfo.
            if (partition.DriveLetter != 0)
            {
                try
                {
                    DriveInfo drive = new ($"{partition.DriveLetter}:\\");
                    // The last lettered partition processed decides the disk's DriveType.
                    disk.DriveType = drive.DriveType;
                    partition.AvaliableSize = (ulong)drive.AvailableFreeSpace;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                // If the DriveInfo call failed, this adds 0.
                disk.AvaliableSize += partition.AvaliableSize;

                // An "Unspecified" media type is replaced with the drive type name, for example
                // "Fixed" or "Removable".
                if (disk.MediaType == "Unspecified")
                {
                    disk.MediaType = disk.DriveType.ToString();
                }
            }

            disk.Partitions.Add(partition);
            return true;
        }
    }
}
