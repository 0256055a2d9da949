/*
 * Holds one equipment entry that KSNSettings reads from and writes to a drive; it has no logic.
 */
namespace KSNClass
{
    public class EquipInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Sync { get; set; }
        public string Guid { get; set; }
    }
}
