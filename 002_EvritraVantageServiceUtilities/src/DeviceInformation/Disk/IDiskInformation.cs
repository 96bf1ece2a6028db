/*
 * Declares the physical-disk reader and names the numeric BusType and MediaType codes that
 * MSFT_PhysicalDisk reports. Both enums are ushort to match those uint16 properties, so a read
 * value casts straight in; for example, BusType 17 becomes NVMe.
 */
namespace Evritra.VantageService.Utilities.DeviceInformation.Disk
{
    public interface IDiskInformation
    {
        PhyDisk[] FetchPhysicalDisks();
    }

    /// <summary>
    /// MSFT_PhysicalDisk.BusType values.
    /// </summary>
    public enum DiskBusType : ushort
    {
        Unknown = 0,
        SCSI = 1,
        ATAPI = 2,
        ATA = 3,
        IEEE1394 = 4,
        SSA = 5,
        FibreChannel = 6,
        USB = 7,
        RAID = 8,
        iSCSI = 9,
        SAS = 10,
        SATA = 11,
        SD = 12,
        MMC = 13,
        Virtual = 14,
        FileBackedVirtual = 15,
        StorageSpaces = 16,
        NVMe = 17,
        SCM = 18,
        UFS = 19
    }

    /// <summary>
    /// MSFT_PhysicalDisk.MediaType values.
    /// </summary>
    public enum DiskMediaType : ushort
    {
        Unspecified = 0,
        HDD = 3,
        SSD = 4,
        SCM = 5
    }
}
