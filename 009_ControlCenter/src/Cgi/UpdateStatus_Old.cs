/*
 * Lists firmware update states, with Null as zero, general check, download and update outcomes up
 * to 9, and finer stage results from 10.
 */
namespace ControlCenter.Cgi
{

    public enum UpdateStatus_Old
    {
        Null = 0,
        New_Firmware_Is_Valid = 1,
        Up_To_Date = 2,
        Checking = 3,
        Check_Fail = 4,
        Downloading = 5,
        Download_Fail = 6,
        Updating = 7,
        Update_Fail = 8,
        Need_To_Reboot = 9,

        /// <summary>
        /// Stage values continue from 10 right after Need_To_Reboot, with no gap.
        /// </summary>
        Get_Firmware_Success = 10,
        Update_Partition_2_Success = 11,
        Update_Partition_3_Success = 12,
        Update_Kernel = 13,
        Update_Initramfs = 14,
        Update_Builtin_Tgz = 15,
    };
}
