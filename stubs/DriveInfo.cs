// Stand-in for System.IO.DriveInfo's removable USB flash drives, compiled into KSNClass when not building on
// Windows (Mono on Linux reports no removable drive and can't set a volume label). Only the members that
// KSNSettings calls. A drive is a folder named like "E:" in the current directory; it is ready and removable,
// and its volume label is kept beside it in "E:.label". stubs/insert-drive.sh inserts a new, empty one.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace KSNClass
{
    public class DriveInfo
    {
        private readonly string letter;

        public DriveInfo(string driveName)
        {
            letter = driveName.Substring(0, 1).ToUpperInvariant() + ":";
        }

        public static DriveInfo[] GetDrives()
        {
            return Directory.GetDirectories(".").Select(Path.GetFileName).Where(n => Regex.IsMatch(n, "^[A-Z]:$"))
                .OrderBy(n => n).Select(n => new DriveInfo(n)).ToArray();
        }

        public bool IsReady => Directory.Exists(letter);
        public DriveType DriveType => DriveType.Removable;
        public string Name => letter + Path.DirectorySeparatorChar;
        public DirectoryInfo RootDirectory => new DirectoryInfo(Name);

        public string VolumeLabel
        {
            get => File.Exists(letter + ".label") ? File.ReadAllText(letter + ".label") : "";
            set => File.WriteAllText(letter + ".label", value);
        }
    }
}
