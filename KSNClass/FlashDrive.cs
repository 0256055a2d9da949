/*
 * Describes one flash drive: where it is mounted, its label, and whether it carries a KSN and for
 * which equipment. It holds data only.
 */
namespace KSNClass
{
    public class FlashDrive
    {
        public string DriveLetter { get; set; }
        public string RootDirectory { get; set; }
        public string VolumeLabel { get; set; }
        public string Guid { get; set; }
        public bool IsKsn { get; set; }
        public string EquipId { get; set; }
    }
}
