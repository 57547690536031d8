/*
 * Relative controller directory names to pass as the directory argument of the user-file read and
 * send methods; each cam entry sits below its data folder.
 */
namespace Ixbeza.IEC61131.RMI.HttpUtil
{
    /// <summary>
    /// Grouping of controller file system directories
    /// </summary>
    public static class UserDirectories
    {
        public const string FLASH_DRIVE_PARAMETERS = "driveParam";
        public const string FLASH_USER_DATA = "data";
        public const string FLASH_CAM_DATA = "data/cam";
        public const string RAMDISK_USER_DATA = "tempData";
        public const string RAMDISK_CAM_DATA = "tempData/cam";
    }
}
