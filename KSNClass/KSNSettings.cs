/*
 * Manages a serial-number dataset kept in a KSNDIR folder on a removable flash drive and in a
 * working copy of that folder under the common application data directory. A drive counts as a KSN
 * drive only when the volume GUID read from its System Volume Information matches the GUID in the
 * first line of its Equip.ksn. OpenKsn finds that drive, loads its equipment, product and
 * sequencer lists into static collections, and folds leftover local files back onto it. Serial
 * numbers then update the local copy, which CloseKsn or SyncKsn merge onto the drive. All state is
 * static, so OpenKsn must succeed before serials are issued.
 */
using System;
using System.Collections.Generic;
using GenericHid;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Globalization;

namespace KSNClass
{
    /// <summary>
    /// Every field is static, so a process has one loaded dataset; ResetAllData clears it and
    /// OpenKsn rebuilds it.
    /// </summary>
    public class KSNSettings
    {
        /// <summary>
        /// Folder name used both at a drive root and under the common application data folder.
        /// </summary>
        private static readonly string KSNDIR = "KSNDIR";

        /// <summary>
        /// Modulus for equipment ids (Id % 10 − 1 gives the equipment code) and for the final check
        /// digit.
        /// </summary>
        public const int iKeyMax = 10;
        /// <summary>
        /// Modulus for product ids in serial numbers and multiplier for the two-digit year in
        /// BatchWeek.
        /// </summary>
        public const int iProdMax = 100;
        /// <summary>
        /// Sequence values are split into a block number (value / 1000) and a three-digit offset
        /// (value % 1000).
        /// </summary>
        private const int isnblksize = 1000;
        /// <summary>
        /// In AN8 the block number is written as two base-32 characters, each limited to 0–23, and
        /// 24 × 24 gives this count of blocks.
        /// </summary>
        private const int isnblkmax = 24 * 24;      // = 576
        /// <summary>
        /// BuildSerialNumber issues nothing at or above this value, which keeps block numbers below
        /// 576.
        /// </summary>
        private const int iseqmax = isnblksize * isnblkmax;     // = 576,000
        private const string BASE_32_ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Returns true when a KSN drive was found and loaded, or when none was found and
        /// RequiredFlag is false; IsValidKsn is not set on that second path, so serialization stays
        /// off. CreateFlag lets FindKsnDrive's Ignore choice build a new master drive.
        /// </summary>
        public static bool OpenKsn(bool RequiredFlag = false, bool CreateFlag = false)
        {
            KsnDriveLetter = FindKsnDrive(RequiredFlag, CreateFlag);
            if (KsnDriveLetter == null)
            {
                // The local folder must exist even without a drive, because OpenLogFile writes the
                // session log there.
                if (!Directory.Exists(GetKsnPath(null))) Directory.CreateDirectory(GetKsnPath(null));
                OpenLogFile();
                return !RequiredFlag;
            }
            IsValidKsn = LoadKsnDataset(KsnDriveLetter);
            if (!IsValidKsn) return false;

            // An existing local folder may still hold sequencer, product and log files from an
            // earlier session. These are merged onto the drive before new work starts, and the
            // drive's logs are appended to the local CSV.
            if (Directory.Exists(GetKsnPath(null)))
            {
                UpdateKsnData(KsnDriveLetter);
                UpdateLogDataset(KsnDriveLetter);
            }
            else
            {
                Directory.CreateDirectory(GetKsnPath(null));
            }

            // The log opens after loading, so EquipCollection is set and the file name gets the
            // EQ<id>_LOG prefix that UpdateKsnData recognises.
            OpenLogFile();
            // EquipCollection[0] is the loaded drive's own entry, the first line of its Equip.ksn.
            WriteLogMessage("KSNSettings", "KSN Dataset Loaded", EquipCollection[0].Name, EquipCollection[0].Id);

            return true;
        }

        public static bool CloseKsn()
        {
            if (!IsValidKsn) return false;
            // The log is closed before the merge below, so the finished log file is complete when
            // UpdateKsnData copies it to the drive.
            WriteLogMessage("KSNSettings", "KSN Dataset Closed");
            CloseLogFile();

            // Any product or sequencer write during the session clears IsDriveSync. If that
            // happened while Equip.ksn still says this drive is in sync, the stored flag is turned
            // off and rewritten.
            if (!IsDriveSync && EquipCollection[0].Sync)
            {
                EquipCollection[0].Sync = false;
                WriteEquipKeys(KsnDriveLetter, EquipCollection);
            }

            // Moves this session's local sequencer and product files onto the drive (deleting the
            // local copies), copies local logs there, and then appends the drive's new logs to the
            // local dataset.
            UpdateKsnData(KsnDriveLetter);
            UpdateLogDataset(KsnDriveLetter);

            return true;
        }

        /// <summary>
        /// Same merge as CloseKsn, but the log stays open, so work can continue afterwards.
        /// </summary>
        public static bool SyncKsn()
        {
            if (!IsValidKsn) return false;
            UpdateKsnData(KsnDriveLetter);
            UpdateLogDataset(KsnDriveLetter);
            return true;
        }

        public static void SyncRequired()
        {
            if (!IsValidKsn) return;
            // Only when the loaded drive is the main master (Id "1") is every other equipment
            // entry marked out of sync. The change is in memory only and reaches Equip.ksn on the
            // next WriteEquipKeys.
            if (EquipCollection[0].Id == "1")  // Main Master
            {
                foreach (EquipInfo ei in EquipCollection)
                {
                    if (ei.Id != "1") ei.Sync = false;
                }
            }
            return;
        }

        public static bool UploadLogDataset()
        {
            // Loops until exactly one KSN drive is found or the user cancels; FindKsnDrive(true)
            // may show its own prompts inside each pass. Only log files are pulled in; the
            // equipment, product and sequencer data are not loaded.
            while (true)
            {
                MessageBoxButtons btn = MessageBoxButtons.OKCancel;
                DialogResult rslt = MessageBox.Show("Insert KSN flash drive to be uploaded.", "Insert Flash Drive", btn, MessageBoxIcon.Information);
                if (rslt == DialogResult.Cancel) return false;
                KsnDriveLetter = FindKsnDrive(true);
                if (KsnDriveLetter != null) break;
                btn = MessageBoxButtons.RetryCancel;
                rslt = MessageBox.Show("KSN flash drive not found.", "Insert Flash Drive", btn, MessageBoxIcon.Exclamation);
                if (rslt == DialogResult.Cancel) return false;
            }

            // UpdateLogDataset writes LogIndex.ksn and LogDataset.csv into the local folder, so
            // that folder must exist first.
            if (!Directory.Exists(GetKsnPath(null))) Directory.CreateDirectory(GetKsnPath(null));
            UpdateLogDataset(KsnDriveLetter);
            AutoClosingMessageBox.Show("Upload complete.  You may remove KSN flash drive.");
            return true;
        }

        /// <summary>
        /// The log writer is not touched; _isopen and LogWriter keep their values.
        /// </summary>
        public static void ResetAllData()
        {
            IsValidKsn = false;
            KsnDriveLetter = null;
            FlashDriveCollection = null;
            EquipCollection = null;
            ProductCollection = null;
            SequencerCollection = null;
        }
        /// <summary>
        /// A drive qualifies only if its KSNDIR\Equip.ksn parses and the GUID in the first entry
        /// equals the GUID read from the volume itself, so a folder carrying another volume's GUID
        /// is rejected. Reading Equip.ksn through GetEquipKeys also overwrites IsDriveSync and the
        /// cached EquipId as side effects.
        /// </summary>
        private static bool IsFlashKsn(string DriveLetter)
        {
            if (DriveLetter == null) return false;
            // The drive cache is filled here only when empty; the scanning methods reload
            // FlashDriveCollection themselves before looping.
            if (FlashDriveCollection == null) if ((FlashDriveCollection = GetFlashDrives()) == null) return false;
            List<EquipInfo> equips = GetEquipKeys(DriveLetter);
            if (equips == null) return false;
            try
            {
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (fd.DriveLetter == DriveLetter)
                    {
                        if (fd.Guid == equips[0].Guid) return true;
                        return false;
                    }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// A drive is empty when its root holds exactly one folder, System Volume Information
        /// (where GetFlashGUID finds the volume GUID), and no files. This uses the cached
        /// FlashDriveCollection and returns false for a letter not in it or on any I/O error.
        /// </summary>
        private static bool IsFlashEmpty(string DriveLetter)
        {
            if (DriveLetter == null) return false;
            try
            {
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (fd.DriveLetter == DriveLetter)
                    {
                        string[] folders = Directory.GetDirectories(fd.RootDirectory);
                        if (folders.Length != 1) return false;
                        if (new FileInfo(folders[0]).Name != "System Volume Information") return false;
                        string[] files = Directory.GetFiles(fd.RootDirectory);
                        if (files.Length == 0) return true;
                        return false;
                    }
                }
            }
            catch { return false; }
            return false;
        }

        /// <summary>
        /// Returns the Id of the first product whose Name matches exactly; null when nothing is
        /// loaded or no name matches.
        /// </summary>
        public static string GetProductId(string ProductName)
        {
            if (IsValidKsn && ProductName != null)
            {
                foreach (ProductInfo pi in ProductCollection)
                {
                    if (pi.Name == ProductName) return pi.Id;
                }
            }
            return null;
        }
        /// <summary>
        /// A null drive sends the advanced counter and the last serial to the local KSNDIR copy,
        /// which CloseKsn or SyncKsn later merge onto the flash drive.
        /// </summary>
        public static string GetNewSerialNumber(string ProductName)
        {
            if (!IsValidKsn) return null;
            if (ProductName == null) return null;
            return BuildSerialNumber(null, ProductName);
        }
        /// <summary>
        /// Checks only the trailing digit: the last character must equal CheckDigit of everything
        /// before it. CheckDigit skips dashes, so an N3331 number such as 030-001-000-8 validates
        /// with its separators.
        /// </summary>
        public static bool IsValidSn(string Sn)
        {
            if (!IsValidKsn) return false;
            string s = Sn.Trim();
            string c = s.Substring(s.Length - 1, 1);
            return CheckDigit(s.Substring(0, s.Length - 1)) == c;
        }

        /// <summary>
        /// Rescans the drives and returns the first KSN drive whose GUID differs from the loaded
        /// drive's, i.e. a second KSN drive plugged in alongside it; null if there is none.
        /// </summary>
        public static string FindSecondaryKsnDrive()
        {
            FlashDriveCollection = GetFlashDrives();
            foreach (FlashDrive fd in FlashDriveCollection)
            {
                if (IsFlashKsn(fd.DriveLetter))
                {
                    if (fd.Guid != EquipCollection[0].Guid)
                        return fd.DriveLetter;
                }
            }
            return null;
        }
        /// <summary>
        /// Creates a KSN drive for another piece of equipment while the loaded master stays plugged
        /// in. Each pass needs the master (matched by GUID among non-empty drives) and exactly one
        /// empty drive. The new drive is then registered in the master's Equip.ksn and filled with
        /// the master's products and sequencers. Returns the new letter, or null on cancel or
        /// failure.
        /// </summary>
        public static string InitSecondaryKsnDrive(string EquipId, string EquipName)
        {
            string NewDriveLetter=null;
            bool FoundMaster = false;

            while (true)
            {
                MessageBoxButtons btn = MessageBoxButtons.OKCancel;
                DialogResult rslt = MessageBox.Show("Insert New, Empty, Flash Drive to be used.\n\r\n\rDo NOT remove MASTER Flash Drive.", "Insert Flash Drive", btn, MessageBoxIcon.Error);
                if (rslt == DialogResult.Cancel) return null;
                if ((FlashDriveCollection = GetFlashDrives()) == null) return null;
                // Counts empty drives; the last empty one seen becomes NewDriveLetter, and the
                // loop proceeds only when the count is exactly one.
                int MultipleNonEmpty = 0;
                FoundMaster = false;
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (!IsFlashEmpty(fd.DriveLetter))
                    {
                        if (fd.Guid == EquipCollection[0].Guid) FoundMaster = true;
                    }
                    else
                    {
                        NewDriveLetter = fd.DriveLetter;
                        MultipleNonEmpty++;
                    }
                }
                if (!FoundMaster)
                {
                    btn = MessageBoxButtons.OKCancel;
                    rslt = MessageBox.Show("Master KSN flash drive is not plugged in.\n\rPlease reinsert the MASTER #1 flash drive.", "Serialization", btn, MessageBoxIcon.Error);
                    if (rslt == DialogResult.Cancel) return null;
                    continue;
                }
                if (MultipleNonEmpty == 1) break;
                btn = MessageBoxButtons.RetryCancel;
                rslt = MessageBox.Show("Cannot find an EMPTY flash drive to use for creation of KSN key.\n\r\n\rNote: One (Only) EMPTY flash drive should be plugged in.", "Insert Flash Drive", btn, MessageBoxIcon.Error);
                if (rslt == DialogResult.Cancel) return null;
            }
            EquipInfo EquipKey = CreateNewKsnDrive(NewDriveLetter, EquipId, EquipName);
            if (EquipKey == null) return null;
            // The entry is registered as out of sync until UpdateSecondaryKsnDrive copies the data
            // and sets the flag in both Equip.ksn files.
            EquipKey.Sync = false;
            EquipCollection.Add(EquipKey);
            // This writes to KsnDriveLetter, the loaded master, not to the new drive.
            WriteEquipKeys(KsnDriveLetter, EquipCollection);

            UpdateSecondaryKsnDrive(NewDriveLetter);

            return NewDriveLetter;
        }

        /// <summary>
        /// Copies the loaded drive's product and sequencer definitions onto another KSN drive
        /// without discarding that drive's own counters. Products are matched by Id: an existing
        /// one takes the master's Name and Sequencer but keeps its SNlast and Date, and a missing
        /// one is added with an empty SNlast and a default date. The drive must be in
        /// FlashDriveCollection with its EquipId cached, because its file names carry that id.
        /// </summary>
        public static void UpdateSecondaryKsnDrive(string SecondaryDriveLetter)
        {
            List<ProductInfo> pis = GetProducts(SecondaryDriveLetter);
            foreach (ProductInfo pi in ProductCollection)
            {
                ProductInfo p = null;
                for (int j = 0; j < pis.Count; j++)
                {
                    if (pis[j].Id == pi.Id)
                    {
                        p = pis[j];
                        break;
                    }
                }
                if (p != null)
                {
                    p.Name = pi.Name;
                    p.Sequencer = pi.Sequencer;
                }
                else
                {
                    p = new ProductInfo { Id = pi.Id, Name = pi.Name, Sequencer = pi.Sequencer };
                    p.SNlast = "";
                    p.Date = new DateTime();
                    pis.Add(p);
                }
            }
            WriteProducts(SecondaryDriveLetter, pis);
/*
    copy sequencer information to secondary drives
*/
            List<SequencerInfo> SeqInfoSecondary = GetSequencers(SecondaryDriveLetter);
            foreach (SequencerInfo siMaster in SequencerCollection)
            {
                SequencerInfo siSec = null;
                for (int k = 0; k < SeqInfoSecondary.Count; k++)
                {
                    if (SeqInfoSecondary[k].Id == siMaster.Id)
                    {
                        siSec = SeqInfoSecondary[k];
                        break;
                    }
                }
                if (siSec != null)
                {
                    siSec.Category = siMaster.Category;
                    // A secondary sequencer keeps its own count only while its Init and Algorithm
                    // match the master's. If either differs, the count restarts at "0", so its
                    // next serial begins again at Init.
                    if (siSec.Init != siMaster.Init || siSec.Algorithm != siMaster.Algorithm)
                    {
                        siSec.Algorithm = siMaster.Algorithm;
                        siSec.Init = siMaster.Init;
                        siSec.Sequence = "0";
                        siSec.BatchWeek = 0;
                        siSec.Date = new DateTime();
                    }
                }
                else
                {
                    // New sequencers also start at "0", which BuildSerialNumber reads as "use Init
                    // next".
                    siSec = new SequencerInfo { Id = siMaster.Id, Category = siMaster.Category, Algorithm = siMaster.Algorithm, Init = siMaster.Init };
                    siSec.BatchWeek = 0;
                    siSec.Sequence = "0";
                    siSec.Date = new DateTime();
                    SeqInfoSecondary.Add(siSec);
                }
            }
            WriteSequencers(SecondaryDriveLetter, SeqInfoSecondary);

            // The secondary's own entry is marked in sync. Its Sync and Guid are then copied into
            // the matching entry of the master's list, which is written back to the master drive.
            List<EquipInfo> equips = GetEquipKeys(SecondaryDriveLetter);
            EquipInfo ei = equips[0];
            ei.Sync = true;

            WriteEquipKeys(SecondaryDriveLetter, equips);

            for (int j = 0; j < EquipCollection.Count; j++)
            {
                EquipInfo eiMaster = EquipCollection[j];
                if (eiMaster.Id == ei.Id)
                {
                    eiMaster.Sync = ei.Sync;
                    eiMaster.Guid = ei.Guid;
                    break;
                }
            }
            WriteEquipKeys(KsnDriveLetter, EquipCollection);
            WriteLogMessage("KSNSettings", "SYNC Secondary flash drive", ei.Name, ei.Id);
        }

        /// <summary>
        /// Lists the Ids of non-master equipment whose Sync is false, joined by ", ", e.g. "2, 5";
        /// returns an empty string when there are none or no dataset is loaded.
        /// </summary>
        public static string GetSyncRequiredDrives()
        {
            string s = "";
            if (EquipCollection == null) return "";
            foreach (EquipInfo ei in EquipCollection)
            {
                if (ei.Id != "1" && !ei.Sync)
                {
                    if (s.Length > 0) s += ", ";
                    s += ei.Id;
                }
            }
            return s;
        }
        
        /// <summary>
        /// Sequencer algorithm names; index 0 is used for the default sequencer on a new drive. N9
        /// has no case of its own in BuildSerialNumber, so it takes the default format.
        /// </summary>
        public static string[] Algorithms = new string[] { "AN8", "N3331", "N9", "N10", "ZENSATEC" };
        /// <summary>
        /// Cache of ready removable drives. Besides scanning, it maps a drive letter to the EquipId
        /// used in file names.
        /// </summary>
        public static List<FlashDrive> FlashDriveCollection = null;
        /// <summary>
        /// Lines of the loaded drive's Equip.ksn; entry 0 is the drive itself, and its Id prefixes
        /// the local file names.
        /// </summary>
        public static List<EquipInfo> EquipCollection = null;
        public static List<ProductInfo> ProductCollection = null;
        public static List<SequencerInfo> SequencerCollection = null;
        /// <summary>
        /// Set only by OpenKsn after a successful load; most public methods return early while it
        /// is false.
        /// </summary>
        public static bool IsValidKsn = false;
        /// <summary>
        /// Letter and colon of the loaded KSN drive, e.g. "E:"; null when none is loaded.
        /// </summary>
        public static string KsnDriveLetter = null;
        /// <summary>
        /// True while the loaded drive's Equip.ksn says it is in sync. GetEquipKeys sets it,
        /// WriteEquipKeys ANDs it, and every product or sequencer write clears it.
        /// </summary>
        public static bool IsDriveSync = false;
        public static bool IsValidKSNDIR = false;
        /// <summary>
        /// Rescans until exactly one KSN drive is present and returns its letter. With none: if not
        /// required, returns null after a notice; otherwise Abort returns null, Retry scans again,
        /// and Ignore either creates a new master (when CreateFlag is set) or returns null. With
        /// several: Retry scans again and Cancel returns null.
        /// </summary>
        private static string FindKsnDrive(bool RequiredFlag = false, bool CreateFlag = false)
        {
            FlashDriveCollection = null;
            string DriveLetter = null;
            while (true)
            {
                FlashDriveCollection = GetFlashDrives();
                DriveLetter = null;
                int MultipleDrives = 0;
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (IsFlashKsn(fd.DriveLetter))
                    {
                        DriveLetter = fd.DriveLetter;
                        MultipleDrives++;
                    }
                }
                if (MultipleDrives == 1) break;
                if (MultipleDrives == 0)
                {
                    if (!RequiredFlag)
                    {
                        AutoClosingMessageBox.Show("Factory Serialization is disabled.", "Notice");
                        return null;
                    }
                    MessageBoxButtons btn = MessageBoxButtons.AbortRetryIgnore;
                    DialogResult rslt = MessageBox.Show("KSN flash drive not found.", "Serialization", btn, MessageBoxIcon.Exclamation);
                    if (rslt == DialogResult.Abort) return null;
                    if (rslt == DialogResult.Ignore)
                    {
                        if (CreateFlag)
                        {
                            DriveLetter = InitNewKsnSystem();
                            return DriveLetter;
                        }
                        return null;
                    }
                }
                else
                {
                    MessageBoxButtons btn = MessageBoxButtons.RetryCancel;
                    DialogResult rslt = MessageBox.Show("Too many KSN flash drives are plugged in.\n\rOnly one KSN flash drive should be plugged in.", "Serialization", btn, MessageBoxIcon.Exclamation);
                    if (rslt == DialogResult.Cancel) return null;
                }
            }
            return DriveLetter;
        }

        private static bool LoadKsnDataset(string DriveLetter)
        {
            // Cleared first, so a failed load leaves no drive selected. The equipment and
            // sequencer files must both read; a missing product file leaves ProductCollection null
            // without failing the load.
            KsnDriveLetter = null;
            if (DriveLetter == null) return false;

            // This must run first: it sets EquipCollection and the drive's cached EquipId, which
            // GetKsnPathFileName needs to build the EQ<id>_ product and sequencer names.
            if ((EquipCollection = GetEquipKeys(DriveLetter)) == null) return false;

            ProductCollection = GetProducts(DriveLetter);

            SequencerCollection = GetSequencers(DriveLetter);
            if (SequencerCollection == null) return false;

            KsnDriveLetter = DriveLetter;
            return true;
        }

        /// <summary>
        /// True while the drive whose GUID is in EquipCollection[0] is plugged in and still passes
        /// IsFlashKsn. Each check reads Equip.ksn, so IsDriveSync ends up reflecting the last drive
        /// whose file was read successfully.
        /// </summary>
        public static bool IsMasterKsnAvail()
        {
            // Find any instances of KSN Master flash drive in operation
            FlashDriveCollection = GetFlashDrives();
            foreach (FlashDrive fd in FlashDriveCollection)
            {
                if (IsFlashKsn(fd.DriveLetter))
                {
                    if (fd.Guid == EquipCollection[0].Guid) return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Behind a password dialog, waits for exactly one empty drive and turns it into master
        /// equipment "1"; returns its letter, or null on cancel or failure.
        /// </summary>
        private static string InitNewKsnSystem()
        {
            string DriveLetter = null;

            PasswordForm f = new PasswordForm();
            if (f.ShowDialog() != DialogResult.OK) return null;

            while (true)
            {
                FlashDriveCollection = GetFlashDrives();
                int MultipleEmpty = 0;
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (IsFlashEmpty(fd.DriveLetter))
                    {
                        DriveLetter = fd.DriveLetter;
                        MultipleEmpty++;
                    }
                }
                if (MultipleEmpty == 1) break;
                MessageBoxButtons btn = MessageBoxButtons.RetryCancel;
                DialogResult rslt = MessageBox.Show("EMPTY flash drive not found.\n\r\n\rPlease insert EMPTY flash drive.", "Serialization", btn, MessageBoxIcon.Error);
                if (rslt == DialogResult.Cancel) return null;
            }
            EquipInfo equip = CreateNewKsnDrive(DriveLetter, "1", "Master");
            if (equip == null) return null;

            return DriveLetter;
        }

        /// <summary>
        /// Turns an empty, unlabeled drive into a KSN drive: labels it KSN_&lt;id&gt;, creates
        /// KSNDIR, and writes Equip.ksn with one entry for itself, a product file and one default
        /// sequencer. Any exception shows a message and returns null.
        /// </summary>
        private static EquipInfo CreateNewKsnDrive(string DriveLetter, string EquipId, string EquipName)
        {
            if (DriveLetter == null) return null;
            try
            {
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (fd.DriveLetter == DriveLetter)
                    {
                        if (fd.VolumeLabel != "")
                        {
                            MessageBoxButtons btn = MessageBoxButtons.OK;
                            DialogResult rslt = MessageBox.Show("Possibly empty flash drive found, but it has a label.\n\rIs it truly empty?\n\rPlease try again with EMPTY, UNLABELED flash drive.", "Serialization", btn, MessageBoxIcon.Exclamation);
                            return null;
                        }
                        // A labelling failure stops before any folder is made; EquipId " 7" gives
                        // the label KSN_7.
                        if (!ChangeVolumeLabel(DriveLetter, "KSN_" + EquipId.Trim())) return null;
                        DirectoryInfo di = new DirectoryInfo(GetKsnPath(DriveLetter));
                        // An existing KSNDIR means the drive is not new, so creation stops.
                        if (di.Exists) return null;
                        di.Create();
                        List<EquipInfo> equips = new List<EquipInfo>();
                        // Only the master starts in sync; a secondary waits for
                        // UpdateSecondaryKsnDrive.
                        EquipInfo ei = new EquipInfo()
                        {
                            Id = EquipId,
                            Guid = fd.Guid,
                            Name = EquipName,
                            Sync = (EquipId == "1")
                        };
                        equips.Add(ei);
                        WriteEquipKeys(DriveLetter, equips);
                        // Caches the id on the drive entry, so the product and sequencer files
                        // written below get this drive's EQ<id>_ prefix.
                        SetDriveEquipId(DriveLetter, EquipId);
                        // For a master, this list becomes the loaded equipment list, which also
                        // switches GetKsnPathFileName to prefixed names.
                        if (EquipId == "1") EquipCollection = equips;

                        List<ProductInfo> prods = new List<ProductInfo>();
                        ProductInfo product = new ProductInfo();
                        prods.Add(product);
                        // WriteProducts stops at the first entry with a null Id, so what this
                        // placeholder writes depends on ProductInfo's defaults.
                        WriteProducts(DriveLetter, prods);

                        List<SequencerInfo> seqs = new List<SequencerInfo>();
                        // Default sequencer "1" uses Algorithms[0] and issues 1000 as its first
                        // value.
                        SequencerInfo seq = new SequencerInfo()
                        {
                            Id = "1",
                            Category = "Company Default",
                            Algorithm = Algorithms[0],
                            Init = "1000",
                            BatchWeek = 0,
                            Sequence = "0"
                        };
                        seqs.Add(seq);
                        WriteSequencers(DriveLetter, seqs);
                        // Closing the master's log lets the next line reopen it under the EQ1_
                        // prefix now that EquipCollection is set. For a secondary, the current log
                        // stays open.
                        if (EquipId == "1") CloseLogFile();
                        WriteLogMessage("KSNSettings", "Create KSN flash drive", ei.Name, seq.Id);
                        return ei;
                    }
                }
                return null;
            }
            catch
            {
                MessageBoxButtons btn = MessageBoxButtons.OK;
                DialogResult rslt = MessageBox.Show("Possibly corrupt flash drive.\n\rPlease try again with a different flash drive.", "Serialization", btn, MessageBoxIcon.Exclamation);
                return null;
            }
        }

        /// <summary>
        /// A drive letter such as "E:" gives E:\KSNDIR; null gives KSNDIR under the common
        /// application data folder, which is the local working copy.
        /// </summary>
        public static string GetKsnPath(string DriveLetter)
        {
            string path = null;
            if (DriveLetter != null)
            {
                path = DriveLetter + Path.DirectorySeparatorChar.ToString() + KSNDIR;
            }
            else
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar.ToString() + KSNDIR;
            }
            return path;
        }

        private static string GetKsnPathFileName(string DriveLetter, string FileName)
        {
            // With no equipment loaded, names are plain (Product.ksn). Once loaded they carry the
            // owning drive's id, e.g. EQ3_Product.ksn, both on the drive and locally.
            if (EquipCollection == null)
                return Path.Combine(GetKsnPath(DriveLetter), FileName);
            else
                return Path.Combine(GetKsnPath(DriveLetter), string.Format("EQ{0}_{1}", GetDriveEquipId(DriveLetter), FileName));
        }

        private static void InsureKsnDir(string DriveLetter)
        {
            // Only the local folder is created here; a drive's KSNDIR is never created by this
            // method.
            if (DriveLetter == null)
            {
                string path = GetKsnPath(null);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }
        private static string GetDriveEquipId(string DriveLetter)
        {
            // Null means the local copy, named after the loaded drive's id. For a drive, the
            // cached EquipId is used with leading zeros removed ("03" → "3"); an uncached letter
            // gives null.
            if (DriveLetter == null) return EquipCollection[0].Id;
            foreach (FlashDrive fd in FlashDriveCollection)
                if (fd.DriveLetter == DriveLetter) return fd.EquipId.TrimStart(new char[] { '0' });
            return null;
        }
        private static void SetDriveEquipId(string DriveLetter, string EquipId)
        {
            // Updates only the cached entry; letters not in FlashDriveCollection are ignored.
            foreach (FlashDrive fd in FlashDriveCollection)
                if (fd.DriveLetter == DriveLetter)
                {
                    fd.EquipId = EquipId;
                    return;
                }
        }

        private static List<FlashDrive> GetFlashDrives()
        {
            List<FlashDrive> fds = new List<FlashDrive>();

            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                // Drives that are not ready are skipped. DriveLetter keeps the first two
                // characters of the root name ("E:\" → "E:"), the form used throughout.
                if (drive.IsReady && drive.DriveType == System.IO.DriveType.Removable)
                {
                    FlashDrive fd = new FlashDrive()
                    {
                        DriveLetter = drive.Name.Substring(0, 2),
                        RootDirectory = drive.RootDirectory.ToString(),
                        VolumeLabel = drive.VolumeLabel,
                        Guid = GetFlashGUID(drive.Name),
                        IsKsn = false
                    };
                    fds.Add(fd);
                }
            }
            return fds;
        }

        /// <summary>
        /// Reads the first line of IndexerVolumeGUID as UTF-16 and returns the text from the first
        /// '{' through the last '}'. Returns null if the file is missing, unreadable, or lacks
        /// braces.
        /// </summary>
        private static string GetFlashGUID(string DriveLetter)
        {
            if (DriveLetter == null) return null;
            string s = null;
            string FullPath = DriveLetter + Path.DirectorySeparatorChar.ToString()
                                               + "System Volume Information"
                                               + Path.DirectorySeparatorChar.ToString()
                                               + "IndexerVolumeGUID";
            try
            {
                using (StreamReader reader = new StreamReader(FullPath, Encoding.Unicode))
                {
                    s = reader.ReadLine();
                    int pos = s.IndexOf('{');
                    if (pos >= 0)
                    {
                        s = s.Substring(pos);
                        pos = s.LastIndexOf('}');
                        if (pos >= 0)
                        {
                            return s.Substring(0, pos + 1);
                        }
                    }
                }
            }
            catch { return null; }
            return null;
        }

        private static bool ChangeVolumeLabel(string DriveLetter, string newLabel)
        {
            if (DriveLetter == null) return false;
            try
            {
                // The label is applied before the cache lookup, so a false result can still leave
                // the new label on the volume.
                DriveInfo d = new DriveInfo(DriveLetter);
                d.VolumeLabel = newLabel;
                foreach (FlashDrive fd in FlashDriveCollection)
                {
                    if (fd.DriveLetter.Substring(0, 2) == DriveLetter)
                    {
                        fd.VolumeLabel = newLabel;
                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Merges the local working files for this drive's id back onto the drive. Files are
        /// recognised by the EQ&lt;id&gt;_ prefix of the drive's own id, so files with another
        /// equipment's prefix are not merged.
        /// </summary>
        private static bool UpdateKsnData(string DriveLetter)
        {
            if (!IsValidKsn) return false;
            string[] files = Directory.GetFiles(GetKsnPath(null));
            // Nothing local means nothing to merge.
            if (files.Length == 0) return true;
            string prefix = string.Format("EQ{0}_", GetDriveEquipId(DriveLetter));
            string CounterFileName = prefix + "Sequencer" + ".ksn";
            string ProductFileName = prefix + "Product" + ".ksn";
            string LogFilename = prefix + "LOG";

            foreach (string fullname in files)
            {
                string filename = Path.GetFileName(fullname);
                // Sequencers are merged by Id, keeping the larger count: drive "1500" and local
                // "1502" give 1502 with the local date. A local sequencer missing from the drive
                // is appended. The local file is then deleted so it cannot be merged twice.
                if (filename == CounterFileName)
                {
                    List<SequencerInfo> ksnseqs = GetSequencers(null);
                    foreach (SequencerInfo ksnseq in ksnseqs)
                    {
                        bool found = false;
                        foreach (SequencerInfo driveseq in SequencerCollection)
                        {
                            if (ksnseq.Id == driveseq.Id)
                            {
                                found = true;
                                // A blank count is treated as zero so Convert.ToInt32 can compare
                                // it.
                                if (driveseq.Sequence == "") driveseq.Sequence = "0";
                                if (Convert.ToInt32(ksnseq.Sequence) > Convert.ToInt32(driveseq.Sequence))
                                {
                                    driveseq.Sequence = ksnseq.Sequence;
                                    driveseq.Date = ksnseq.Date;
                                }
                            }
                        }
                        if (!found) SequencerCollection.Add(ksnseq);
                    }
                    WriteSequencers(KsnDriveLetter, SequencerCollection);
                    File.Delete(fullname);
                }
                // Products are merged by Id: a differing local SNlast replaces the drive's value
                // along with its date, and unknown products are added. The local file is then
                // deleted.
                if (filename == ProductFileName)
                {
                    List<ProductInfo> ksnprods = GetProducts(null);
                    foreach (ProductInfo ksnprod in ksnprods)
                    {
                        bool found = false;
                        foreach (ProductInfo driveprod in ProductCollection)
                        {
                            if (ksnprod.Id == driveprod.Id)
                            {
                                found = true;
                                if (ksnprod.SNlast != driveprod.SNlast)
                                {
                                    driveprod.SNlast = ksnprod.SNlast;
                                    driveprod.Date = ksnprod.Date;
                                }
                            }
                        }
                        if (!found) ProductCollection.Add(ksnprod);
                    }
                    WriteProducts(KsnDriveLetter, ProductCollection);
                    File.Delete(fullname);
                }
                else if (filename.Substring(0, LogFilename.Length) == LogFilename)
                {
                    string TargetFile = Path.Combine(GetKsnPath(KsnDriveLetter), filename);
                    if (!File.Exists(TargetFile))
                    {
                        File.Copy(fullname, TargetFile);
                    }
                    else
                    {
                        if (new FileInfo(fullname).Length != new FileInfo(TargetFile).Length)
                        {
                            File.Delete(TargetFile);
                            File.Copy(fullname, TargetFile);
                            string FnIndx = Path.Combine(GetKsnPath(null), "LogIndex.ksn");
                            if (File.Exists(FnIndx)) File.Delete(FnIndx);
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Reads Equip.ksn, one Id,Name,Sync,Guid line per equipment; Sync is true for any casing
        /// of "true". A short line or an empty file raises an exception inside the try, and the
        /// whole read returns null. On success, the first Id is cached on the drive entry and
        /// IsDriveSync takes the first entry's Sync.
        /// </summary>
        public static List<EquipInfo> GetEquipKeys(string DriveLetter)
        {
            if (DriveLetter == null) return null;
            string FullPath = Path.Combine(GetKsnPath(DriveLetter), "Equip.ksn");
            string s = null;
            List<EquipInfo> equips = new List<EquipInfo>();
            try
            {
                using (StreamReader reader = new StreamReader(FullPath))
                {
                    while ((s = reader.ReadLine()) != null)
                    {
                        EquipInfo ei = new EquipInfo();
                        string[] Fields = s.Split(',');
                        if (Fields.Length >= 1)
                        {
                            ei.Id = Fields[0];
                            ei.Name = Fields[1];
                            ei.Sync = (Fields[2].ToLower() == "true");
                            ei.Guid = Fields[3];
                        }
                        equips.Add(ei);
                    }
                    SetDriveEquipId(DriveLetter, equips[0].Id);
                    IsDriveSync = equips[0].Sync;
                    return equips;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Rewrites Equip.ksn with Sync as True or False, stopping at the first entry with a null
        /// Id. The parameter hides the static EquipCollection, so any list can be written.
        /// Afterwards IsDriveSync can only stay true or turn false.
        /// </summary>
        public static bool WriteEquipKeys(string DriveLetter, List<EquipInfo> EquipCollection)
        {
            string s = null;
            if (DriveLetter == null) return false;
            string FullPath = Path.Combine(GetKsnPath(DriveLetter), "Equip.ksn");
            try
            {
                using (StreamWriter writer = new StreamWriter(FullPath, false))
                {
                    for (int i = 0; i < EquipCollection.Count; i++)
                    {
                        EquipInfo ei = EquipCollection[i];
                        if (ei.Id == null)
                        {
                            break;
                        }
                        s = ei.Id + "," + ei.Name + "," + (ei.Sync ? "True" : "False") + "," + ei.Guid;
                        writer.WriteLine(s);
                    }
                }
                SetDriveEquipId(DriveLetter, EquipCollection[0].Id);
                IsDriveSync &= EquipCollection[0].Sync;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each Product.ksn line is Id,Name,Sequencer,SNlast,Date, with the date stored as
        /// DateTime.ToBinary. Any parse error or a missing file returns null.
        /// </summary>
        public static List<ProductInfo> GetProducts(string DriveLetter)
        {
            string FullPath = GetKsnPathFileName(DriveLetter, "Product.ksn");
            string s = null;
            List<ProductInfo> prods = new List<ProductInfo>();
            try
            {
                using (StreamReader reader = new StreamReader(FullPath))
                {
                    while ((s = reader.ReadLine()) != null)
                    {
                        ProductInfo pi = new ProductInfo();
                        string[] Fields = s.Split(',');
                        if (Fields.Length >= 1)
                        {
                            pi.Id = Fields[0];
                            pi.Name = Fields[1];
                            pi.Sequencer = Fields[2];
                            pi.SNlast = Fields[3];
                            pi.Date = DateTime.FromBinary(Convert.ToInt64(Fields[4]));
                        }
                        prods.Add(pi);
                    }
                    return prods;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the file and clears IsDriveSync, marking the session as having changed data;
        /// stops at the first null Id.
        /// </summary>
        public static bool WriteProducts(string DriveLetter, List<ProductInfo> ProdCollection)
        {
            string s = null;
            string FullPath = GetKsnPathFileName(DriveLetter, "Product.ksn");
            try
            {
                using (StreamWriter writer = new StreamWriter(FullPath, false))
                {
                    for (int i = 0; i < ProdCollection.Count; i++)
                    {
                        ProductInfo pi = ProdCollection[i];
                        if (pi.Id == null)
                        {
                            break;
                        }
                        s = pi.Id + "," + pi.Name + "," + pi.Sequencer + "," + pi.SNlast + "," + pi.Date.ToBinary().ToString();
                        writer.WriteLine(s);
                    }
                }
                IsDriveSync = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each Sequencer.ksn line is Id,Category,Algorithm,Init,BatchWeek,Sequence,Date. Init and
        /// Sequence stay strings and are converted when serials are built.
        /// </summary>
        public static List<SequencerInfo> GetSequencers(string DriveLetter)
        {
            string s = null;
            string FullPath = GetKsnPathFileName(DriveLetter, "Sequencer.ksn");
            List<SequencerInfo> seqs = new List<SequencerInfo>();
            try
            {
                using (StreamReader reader = new StreamReader(FullPath))
                {
                    while ((s = reader.ReadLine()) != null)
                    {
                        SequencerInfo si = new SequencerInfo();
                        string[] Fields = s.Split(',');
                        if (Fields.Length >= 1)
                        {
                            si.Id = Fields[0];
                            si.Category = Fields[1];
                            si.Algorithm = Fields[2];
                            si.Init = Fields[3];
                            si.BatchWeek = Convert.ToInt32(Fields[4]);
                            si.Sequence = Fields[5];
                            si.Date = DateTime.FromBinary(Convert.ToInt64(Fields[6]));
                        }
                        seqs.Add(si);
                    }
                    return seqs;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ensures the local folder exists before writing (a drive folder must already exist),
        /// overwrites the file, and clears IsDriveSync.
        /// </summary>
        public static bool WriteSequencers(string DriveLetter, List<SequencerInfo> SeqCollection)
        {
            string s = null;
            string FullPath = GetKsnPathFileName(DriveLetter, "Sequencer.ksn");
            try
            {
                InsureKsnDir(DriveLetter);
                using (StreamWriter writer = new StreamWriter(FullPath, false))
                {
                    for (int i = 0; i < SeqCollection.Count; i++)
                    {
                        SequencerInfo si = SeqCollection[i];
                        if (si.Id == null)
                        {
                            break;
                        }
                        s = si.Id + "," + si.Category + "," + si.Algorithm + "," + si.Init + "," + si.BatchWeek.ToString() + "," + si.Sequence + "," + si.Date.ToBinary().ToString();
                        writer.WriteLine(s);
                    }
                }
                IsDriveSync = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up a product by Id; null when nothing is loaded or nothing matches.
        /// </summary>
        private static ProductInfo FindProductInfo(string ProductId)
        {
            if (IsValidKsn && ProductId != null)
            {
                foreach (ProductInfo pi in ProductCollection)
                {
                    if (pi.Id == ProductId) return pi;
                }
            }
            return null;
        }
        /// <summary>
        /// A product's Sequencer field may carry text after the Id. Only the part before the first
        /// space is compared, so "1 Company Default" matches Id "1".
        /// </summary>
        private static SequencerInfo FindSequencerInfo(string SequencerId)
        {
            if (IsValidKsn && SequencerId != null)
            {
                string SID = SequencerId;
                if (SID.IndexOf(' ') >= 0) SID = SID.Substring(0, SID.IndexOf(' '));
                foreach (SequencerInfo si in SequencerCollection)
                {
                    if (si.Id == SID) return si;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps 0–31 to its alphabet character; StringToId32 maps a first character back to its
        /// index.
        /// </summary>
        private static string Id32ToString(int Id)
        {
            return BASE_32_ALPHABET.Substring(Id, 1);
        }
        /// <summary>
        /// IndexOf gives -1 for a character outside the alphabet, and Convert.ToByte rejects that
        /// with an exception.
        /// </summary>
        private static byte StringToId32(string Id)
        {
            return Convert.ToByte(BASE_32_ALPHABET.IndexOf(Id.Substring(0, 1)));
        }
        /// <summary>
        /// Advances the product's sequencer and saves it, then builds the number from product code,
        /// equipment code and sequence value, and records it as the product's last serial.
        /// DriveLetter picks where both files are written; null means the local copy.
        /// </summary>
        private static string BuildSerialNumber(string DriveLetter, string ProductName)
        {
            if (!IsValidKsn && ProductName != null) return null;
            string ProductId = GetProductId(ProductName);
            if (ProductId == null) return null;
            ProductInfo pi = FindProductInfo(ProductId);

            SequencerInfo se = FindSequencerInfo(pi.Sequencer);
            // ZENSATEC counts restart every batch week: when the stored week differs from the
            // current one, the count returns to "0".
            if (se.Algorithm == "ZENSATEC")
            {
                DateTime dt = DateTime.Now;
                int CurBatchWeek = BatchWeek(dt);
                if (CurBatchWeek != se.BatchWeek)
                {
                    se.BatchWeek = CurBatchWeek;
                    se.Sequence = "0";
                }
            }
            // A count of "0" means nothing has been issued yet, so the first value is Init (1000
            // for the default sequencer); later values are the previous value plus one.
            if (se.Sequence == "") se.Sequence = "0";
            int bi;
            if (se.Sequence == "0") bi = Convert.ToInt32(se.Init);
            else bi = Convert.ToInt32(se.Sequence) + 1;
            // At 576000 or more, no number is issued and the stored count is left unchanged.
            if (bi >= iseqmax) return null;
            se.Sequence = bi.ToString();
            se.Date = DateTime.Now;
            // The counter is saved before formatting, so the value is consumed even if the product
            // write below fails.
            WriteSequencers(DriveLetter, SequencerCollection);
            string SerialNo = null;

            // Codes are the ids modulo 100 and 10, minus one: product "3" on equipment "1" gives
            // PCode 2 and EqCode 0.
            int PCode = Convert.ToInt32(pi.Id) % iProdMax - 1;
            int EqCode = Convert.ToInt32(EquipCollection[0].Id) % iKeyMax - 1;
            switch (se.Algorithm)
            {
                // With PCode 2, EqCode 0 and bi 1000: secval 20 gives 'A','W'; block 1 gives
                // 'A','B'; offset is "000"; the check digit is 0; the result is AWAB0000.
                case "AN8":
                    int secval = PCode * iKeyMax + EqCode;
                    int secval1 = secval / 32;
                    int secval2 = secval % 32;
                    int seqval1 = bi / isnblksize;
                    int seqval2 = bi % isnblksize;
                    int seqval3 = seqval1 / 24;
                    int seqval4 = seqval1 % 24;
                    char secChar1 = BASE_32_ALPHABET[secval1];
                    char secChar2 = BASE_32_ALPHABET[secval2];
                    char seqChar3 = BASE_32_ALPHABET[seqval3];
                    char seqChar4 = BASE_32_ALPHABET[seqval4];
                    SerialNo = new string(new char[] { secChar1, secChar2, seqChar3, seqChar4 });
                    SerialNo += seqval2.ToString().PadLeft(3, '0');
                    SerialNo += CheckDigit(SerialNo);
                    break;
                // The same inputs give 030-001-000-8. The product is shown as PCode + 1 and the
                // equipment as EqCode, followed by block and offset as three digits each.
                case "N3331":
                    SerialNo = (PCode + 1).ToString().PadLeft(2, '0');
                    SerialNo += EqCode.ToString();
                    int n33val1 = bi / isnblksize;
                    int n33val2 = bi % isnblksize;
                    SerialNo += "-" + n33val1.ToString().PadLeft(3, '0');
                    SerialNo += "-" + n33val2.ToString().PadLeft(3, '0');
                    SerialNo += "-" + CheckDigit(SerialNo);
                    break;
                // N3331 without dashes: 030001000 followed by its check digit.
                case "N10":
                    SerialNo = (PCode + 1).ToString().PadLeft(2, '0');
                    SerialNo += EqCode.ToString();
                    int n10val1 = bi / isnblksize;
                    int n10val2 = bi % isnblksize;
                    SerialNo += n10val1.ToString().PadLeft(3, '0');
                    SerialNo += n10val2.ToString().PadLeft(3, '0');
                    SerialNo += CheckDigit(SerialNo);
                    break;
                // Four-digit batch week, two-digit product, a dash and EqCode + 1, then the raw
                // count padded to four digits (longer counts kept whole), then a check digit. The
                // count is not split into block and offset.
                case "ZENSATEC":
                    SerialNo = se.BatchWeek.ToString().PadLeft(4, '0');
                    SerialNo += (PCode + 1).ToString().PadLeft(2, '0');
                    SerialNo += "-" + (EqCode + 1).ToString();
                    string SerStr = se.Sequence.Trim();
                    if (SerStr.Length <= 4)
                    {
                        SerialNo += SerStr.PadLeft(4, '0');
                    }
                    else
                    {
                        SerialNo += SerStr;
                    }
                    SerialNo += CheckDigit(SerialNo);
                    break;
                // N9 and any unknown name: PCode + 1, EqCode, block and offset with no check
                // digit, e.g. 030001000.
                default:
                    SerialNo = (PCode + 1).ToString().PadLeft(2, '0');
                    SerialNo += EqCode.ToString();
                    int n9val1 = bi / isnblksize;
                    int n9val2 = bi % isnblksize;
                    SerialNo += n9val1.ToString().PadLeft(3, '0');
                    SerialNo += n9val2.ToString().PadLeft(3, '0');
                    break;
            }
            // The last serial and its time are saved to the same location as the sequencer.
            pi.SNlast = SerialNo;
            pi.Date = DateTime.Now;
            WriteProducts(DriveLetter, ProductCollection);
            return SerialNo;
        }
        /// <summary>
        /// Keeps a 4-bit value. For each character except '-', it shifts left one bit, XORs in the
        /// character code and masks to 0–15; the final value modulo 10 is one digit. For
        /// "030-001-000" the value runs 0,3,6,12,8,1,2,4,8, giving "8".
        /// </summary>
        private static string CheckDigit(string Sn)
        {
            int sn = 0;
            foreach (char cs in Sn)
            {
                if (cs == '-') continue;
                int ic = Convert.ToInt32(cs);
                sn = (sn << 1) ^ ic;
                sn = sn & 15;
            }
            return (sn % iKeyMax).ToString();
        }
        /// <summary>
        /// Weeks come from the current culture's calendar, with the first week holding at least
        /// four days and weeks starting Monday. The result is 100 × (year % 100) + week, so a year
        /// part of 24 and week 5 give 2405.
        /// </summary>
        private static int BatchWeek(DateTime DT)
        {
            int BY, WN;
            BY = DT.Year;
            CultureInfo ci = CultureInfo.CurrentCulture;
            WN = ci.Calendar.GetWeekOfYear(DT, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            return iProdMax * (BY % iProdMax) + WN;
        }

        /// <summary>
        /// One log file is open at a time per process; _isopen guards it, and LogEquipId is the id
        /// written into each line.
        /// </summary>
        static TextWriter LogWriter = null;
        static bool _isopen = false;
        static string LogEquipId = null;
        /// <summary>
        /// Opens a new LOG_&lt;timestamp&gt;.txt in the local folder, prefixed EQ&lt;id&gt;_ when
        /// equipment is loaded; LogEquipId is "~" otherwise. Returns false and changes nothing when
        /// a log is already open.
        /// </summary>
        public static bool OpenLogFile()
        {
            if (_isopen) return false;
            string FullPath = null;
            if (EquipCollection != null)
            {
                FullPath = GetKsnPathFileName(null, string.Format("LOG_{0}.txt", DateTime.Now.ToString("yyyyMMddTHHmmss")));
                LogEquipId = EquipCollection[0].Id;
            }
            else
            {
                FullPath = Path.Combine(GetKsnPath(null), string.Format("LOG_{0}.txt", DateTime.Now.ToString("yyyyMMddTHHmmss")));
                LogEquipId = "~";
            }
            InsureKsnDir(null);
            LogWriter = new StreamWriter(FullPath, true);
            _isopen = true;
            return true;
        }
        /// <summary>
        /// Opens a log on demand, writes time, equipment id and text, and flushes after each write
        /// so the file on disk stays current.
        /// </summary>
        public static bool WriteLogFile(string str, bool crlf)
        {
            if (!_isopen) OpenLogFile();
            if (_isopen)
            {
                LogWriter.Write(string.Format("{0},{1},{2}", DateTime.Now.ToString("G"), LogEquipId, str));
                if (crlf) LogWriter.Write("\r\n");
                LogWriter.Flush();
            }
            return true;
        }
        /// <summary>
        /// Writes one CSV line: time, equipment id, program, event, product, serial, details. Null
        /// arguments become empty fields.
        /// </summary>
        public static bool WriteLogMessage(string Program, string Event, string Product = null, string SerialNumber = null, string Details = null)
        {
            if (!_isopen) OpenLogFile();
            if (_isopen)
            {
                LogWriter.Write(string.Format("{0},{1},{2},{3},{4},{5},{6}\r\n", DateTime.Now.ToString("G"), LogEquipId, Program, Event, Product, SerialNumber, Details));
                LogWriter.Flush();
            }
            return true;
        }
        /// <summary>
        /// Does nothing when no log is open; always returns true.
        /// </summary>
        public static bool CloseLogFile()
        {
            if (_isopen)
            {
                LogWriter.Close();
                _isopen = false;
            }
            return true;
        }

        /// <summary>
        /// Appends each log file in the given KSNDIR to the local LogDataset.csv once. Names
        /// already listed in the local LogIndex.ksn are skipped, and each newly appended name is
        /// added to it. Log files start with LOG_, or start with EQ and have "_LOG_" at the first
        /// underscore, e.g. EQ2_LOG_x.txt.
        /// </summary>
        public static void UpdateLogDataset(string DriveLetter)
        {
            string[] files = Directory.GetFiles(GetKsnPath(DriveLetter));
            if (files.Length == 0) return;
            // The timestamp format sorts by time, so within each prefix the CSV grows in time
            // order.
            Array.Sort(files);
            string IndexFile = Path.Combine(GetKsnPath(null), "LogIndex.ksn");
            string[] IndexedFiles = new string[0];
            if (File.Exists(IndexFile)) IndexedFiles = File.ReadAllLines(IndexFile);
            // Opened in append mode; the index was read into IndexedFiles beforehand, so names
            // added during this pass are not rechecked.
            using (StreamWriter writer = new StreamWriter(IndexFile, true))
            {
                foreach (string fullname in files)
                {
                    string filename = Path.GetFileName(fullname);
                    if ((filename.Substring(0, 2) == "EQ" && filename.Substring(filename.IndexOf('_'), 5) == "_LOG_") || (filename.Substring(0, 4) == "LOG_"))
                    {
                        bool found = false;
                        for (int i = 0; i < IndexedFiles.Length; i++)
                        {
                            if (IndexedFiles[i] == filename)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            string DatasetFile = Path.Combine(GetKsnPath(null), "LogDataset.csv");
                            File.AppendAllText(DatasetFile, File.ReadAllText(fullname));
                            writer.WriteLine(filename);
                        }
                    }
                }
            }
        }
    }
}
