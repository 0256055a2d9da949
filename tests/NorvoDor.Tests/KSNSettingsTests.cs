/*
 * Tests KSNSettings against flash drives that are plain folders named like "E:" in a fresh
 * temporary current directory. Before and after each test, the local KSN directory is deleted and
 * all KSNSettings data is reset, so no test sees another's state. Dialogs that KSNSettings shows
 * are answered by Answer, a timer that fills in or clicks the newest unanswered form. OpenMaster
 * builds a master drive with products and sequencers, and the tests then check serial numbers,
 * syncing, secondary drives, log gathering and the data files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KSNClass;
using Xunit;

namespace NorvoDor.Tests
{
    public class KSNSettingsTests : IDisposable
    {
        /// <summary>
        /// The local directory that KSNSettings reports for a null drive. The tests read local logs
        /// and LogDataset.csv from it and delete it around each test.
        /// </summary>
        static readonly string LocalKsnDir = KSNSettings.GetKsnPath(null);
        readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A new temporary folder for each test instance, named with 32 hex digits. It becomes the
        /// current directory, so the relative drive folders such as "E:" are created inside it and
        /// removed with it.
        /// </summary>
        readonly string drives = Path.Combine(Path.GetTempPath(), "ksn-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before each test. It starts without a local copy, so nothing from an earlier test
        /// can be merged, and with KSNSettings reset.
        /// </summary>
        public KSNSettingsTests()
        {
            if (Directory.Exists(LocalKsnDir)) Directory.Delete(LocalKsnDir, true);
            Directory.CreateDirectory(drives);
            Environment.CurrentDirectory = drives;
            KSNSettings.ResetAllData();
        }

        /// <summary>
        /// Runs after each test. It closes the log before deleting folders, and it restores the
        /// previous current directory before removing the temporary one.
        /// </summary>
        public void Dispose()
        {
            KSNSettings.CloseLogFile();
            KSNSettings.ResetAllData();
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(drives, true);
            if (Directory.Exists(LocalKsnDir)) Directory.Delete(LocalKsnDir, true);
        }

        // Inserts a new, empty stand-in flash drive with stubs/insert-drive.sh.
        internal static string Insert(string letter)
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "insert-drive.sh");
            using (var p = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" " + letter) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The script must sit beside the test assembly. Its trimmed standard output is the
                // drive name returned to the test, and a nonzero exit fails the test.
                string drive = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return drive;
            }
        }

        // Answers the dialogs that the next call shows, in their order: the text of the button to press,
        // or, for a dialog with a text box, the text to type before its OK.
        internal static Timer Answer(params string[] answers)
        {
            var queue = new Queue<string>(answers);
            var seen = new List<Form>();
            // A Windows Forms timer ticks on the test thread's message loop. Each modal ShowDialog
            // keeps that loop running, so the ticks reach a dialog while the call under test is
            // blocked inside it.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The last visible form not yet answered is taken. Remembering answered forms
                // stops a dialog that is still closing from taking a second answer.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !seen.Contains(f));
                if (form == null || queue.Count == 0) return;
                seen.Add(form);
                string answer = queue.Dequeue();
                TextBox box = form.Controls.OfType<TextBox>().FirstOrDefault();
                if (box != null) box.Text = answer;
                // A dialog with a text box is confirmed through its AcceptButton. Otherwise the
                // button is pressed whose text, with the & that marks a mnemonic removed, equals
                // the answer, and First throws if no button matches.
                Button button = box != null ? (Button)form.AcceptButton : form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer);
                button.PerformClick();
                // The timer stops after the last answer. The caller's using also disposes it,
                // which stops it if answers are left over.
                if (queue.Count == 0) timer.Stop();
            };
            timer.Start();
            return timer;
        }

        // Makes the empty drive E: master 1 through OpenKsn, then gives it product n + 1 on sequencer n + 2
        // for each algorithm, named after it, starting at 1000 * (n + 1).
        static void OpenMaster(params string[] algorithms)
        {
            Insert("E");
            // Ignore answers the first dialog and the password is typed into the second. With both
            // flags set, OpenKsn is expected to create a new KSN on the empty drive.
            using (Answer("Ignore", "test-only-password"))
                Assert.True(KSNSettings.OpenKsn(true, true));
            for (int n = 0; n < algorithms.Length; n++)
            {
                // Sequencer Ids begin at 2 because a new KSN already holds sequencer 1, as the
                // EQ1_Sequencer.ksn check further down shows. For OpenMaster("N10") this gives
                // product 1, named N10, on sequencer 2 starting at 1000.
                KSNSettings.SequencerCollection.Add(new SequencerInfo { Id = (n + 2).ToString(), Category = "Test", Algorithm = algorithms[n], Init = (1000 * (n + 1)).ToString(), Sequence = "0" });
                KSNSettings.ProductCollection.Add(new ProductInfo { Id = (n + 1).ToString(), Name = algorithms[n], Sequencer = (n + 2).ToString(), SNlast = "" });
            }
            // The collections are also written to E:, so the files that DriveSequence and
            // GetProducts read from the drive hold them.
            KSNSettings.WriteSequencers("E:", KSNSettings.SequencerCollection);
            KSNSettings.WriteProducts("E:", KSNSettings.ProductCollection);
        }

        static string DriveSequence(string drive, string id) => KSNSettings.GetSequencers(drive).First(si => si.Id == id).Sequence;

        [Fact]
        public void OpenSyncAndCloseMergeTheLocalCopyOntoTheDrive()
        {
            // Issued numbers stay in the local copy until a sync. The drive's sequence 2 is still
            // 0 after one serial, becomes 1000 after SyncKsn, and becomes 1001 after a second
            // serial and CloseKsn. CloseKsn also removes the local sequencer file and leaves a log
            // on the drive.
            OpenMaster("N10");
            Assert.Equal("0100010008", KSNSettings.GetNewSerialNumber("N10"));
            Assert.Equal("0", DriveSequence("E:", "2"));
            Assert.True(KSNSettings.SyncKsn());
            Assert.Equal("1000", DriveSequence("E:", "2"));
            Assert.Equal("0100010019", KSNSettings.GetNewSerialNumber("N10"));
            Assert.True(KSNSettings.CloseKsn());
            Assert.Equal("1001", DriveSequence("E:", "2"));
            Assert.False(File.Exists(Path.Combine(LocalKsnDir, "EQ1_Sequencer.ksn")));
            Assert.NotEmpty(Directory.GetFiles("E:/KSNDIR", "EQ1_LOG_*.txt"));

            // Reopening from the drive alone must continue from the drive's sequence, so the third
            // serial follows the second.
            KSNSettings.ResetAllData();
            Assert.True(KSNSettings.OpenKsn());
            Assert.Equal("Master", KSNSettings.EquipCollection[0].Name);
            Assert.Equal("0100010020", KSNSettings.GetNewSerialNumber("N10"));
            // The log is closed before it is read, so the expected line is in the file.
            KSNSettings.CloseLogFile();
            Assert.Contains(Directory.GetFiles(LocalKsnDir, "EQ1_LOG_*.txt"), f => File.ReadAllText(f).Contains(",1,KSNSettings,KSN Dataset Loaded,Master,1,"));
        }

        [Fact]
        public void WithoutAKsnDriveSerializationIsDisabled()
        {
            // On a drive without a KSN, a plain OpenKsn still succeeds but leaves the KSN invalid,
            // so no serial is issued and CloseKsn fails. OpenKsn(true) shows a dialog and fails
            // once it is answered with Abort.
            Insert("E");
            Assert.True(KSNSettings.OpenKsn());
            Assert.False(KSNSettings.IsValidKsn);
            Assert.Null(KSNSettings.GetNewSerialNumber("N10"));
            Assert.False(KSNSettings.CloseKsn());
            using (Answer("Abort"))
                Assert.False(KSNSettings.OpenKsn(true));
        }

        [Fact]
        public void NewSystemNeedsThePasswordAndAnEmptyUnlabeledDrive()
        {
            Insert("E");
            // A wrong password stops the setup before anything is written to the drive.
            using (Answer("Ignore", "wrong"))
                Assert.False(KSNSettings.OpenKsn(true, true));
            Assert.False(Directory.Exists("E:/KSNDIR"));

            // A drive with a volume label is refused even with the right password. The OK answers
            // a third dialog.
            new KSNClass.DriveInfo("E:").VolumeLabel = "PHOTOS";
            using (Answer("Ignore", "test-only-password", "OK"))
                Assert.False(KSNSettings.OpenKsn(true, true));
            Assert.False(Directory.Exists("E:/KSNDIR"));

            // The label is cleared before the folder is deleted because the drive class used here
            // keeps the label in a file beside the folder. Without this, PHOTOS would carry over
            // to the drive inserted next.
            new KSNClass.DriveInfo("E:").VolumeLabel = "";
            Directory.Delete("E:", true);
            // The drive is inserted only once a dialog is open, so it is missing when OpenKsn
            // starts and appears while a dialog is up. The timer stops before inserting, so it
            // inserts only once.
            var insert = new Timer { Interval = 100 };
            insert.Tick += (s, e) => { if (Application.OpenForms.Count > 0) { insert.Stop(); Insert("E"); } };
            insert.Start();
            using (Answer("Ignore", "test-only-password", "Retry", "Cancel"))
                Assert.True(KSNSettings.OpenKsn(true, true));
            // A successful setup labels the drive KSN_1, makes it equipment 1, and writes
            // sequencer 1, whose first six comma-separated fields are checked.
            Assert.Equal("KSN_1", new KSNClass.DriveInfo("E:").VolumeLabel);
            Assert.Equal("1", KSNSettings.EquipCollection[0].Id);
            Assert.Equal("1,Company Default,AN8,1000,0,0", string.Join(",", File.ReadAllText("E:/KSNDIR/EQ1_Sequencer.ksn").Split(',').Take(6)));
        }

        [Fact]
        public void SerialNumbersForEachAlgorithm()
        {
            // One product per algorithm, on sequencers 2 to 6 starting at 1000 to 5000. Each
            // serial below is the first one issued for its sequencer.
            OpenMaster("AN8", "N3331", "N9", "N10", "ZENSATEC");
            Assert.Equal("AAAB0000", KSNSettings.GetNewSerialNumber("AN8"));
            Assert.Equal("020-002-000-0", KSNSettings.GetNewSerialNumber("N3331"));
            Assert.Equal("030003000", KSNSettings.GetNewSerialNumber("N9"));
            Assert.Equal("0400040000", KSNSettings.GetNewSerialNumber("N10"));
            string zensatec = KSNSettings.GetNewSerialNumber("ZENSATEC");
            // The first four digits of a ZENSATEC number aren't fixed, so only its shape is
            // checked.
            Assert.Matches(@"^\d{4}05-15000\d$", zensatec);
            Assert.Equal("4", KSNSettings.GetProductId("N10"));
            // Issuing a number records it as the SNlast of the product at index 3, which is N10
            // with Id 4.
            Assert.Equal("0400040000", KSNSettings.ProductCollection[3].SNlast);

            Assert.True(KSNSettings.IsValidSn("0400040000"));
            Assert.True(KSNSettings.IsValidSn(zensatec));
            // IsValidSn is expected to accept issued numbers and reject one with altered digits.
            Assert.False(KSNSettings.IsValidSn("0400040010"));
            // An unknown product name gives null for both its Id and a new serial.
            Assert.Null(KSNSettings.GetProductId("Window"));
            Assert.Null(KSNSettings.GetNewSerialNumber("Window"));
        }

        [Fact]
        public void SecondaryDriveGetsCopiesOfTheMastersSequencers()
        {
            // Two N10 numbers are issued on the master before the secondary drive is made.
            OpenMaster("N10");
            KSNSettings.GetNewSerialNumber("N10");
            Assert.Equal("0100010019", KSNSettings.GetNewSerialNumber("N10"));
            Insert("F");
            using (Answer("OK"))
                Assert.Equal("F:", KSNSettings.InitSecondaryKsnDrive("2", "Line 2"));
            // Making the secondary leaves the master's last serial and sequence as they were, so
            // the next number follows on. F: gets sequence 2 as 0, the value E: still held.
            Assert.Equal("0100010019", KSNSettings.ProductCollection[0].SNlast);
            Assert.Equal("0100010020", KSNSettings.GetNewSerialNumber("N10"));
            Assert.Equal("0", DriveSequence("F:", "2"));
            Assert.Equal("KSN_2", new KSNClass.DriveInfo("F:").VolumeLabel);
            Assert.Equal("N10", KSNSettings.GetProducts("F:")[0].Name);

            // With both drives present, the master and F: are found. SyncRequired marks equipment
            // 2 as needing a sync, and UpdateSecondaryKsnDrive clears that mark.
            Assert.True(KSNSettings.IsMasterKsnAvail());
            Assert.Equal("F:", KSNSettings.FindSecondaryKsnDrive());
            Assert.Equal("", KSNSettings.GetSyncRequiredDrives());
            KSNSettings.SyncRequired();
            Assert.Equal("2", KSNSettings.GetSyncRequiredDrives());
            KSNSettings.UpdateSecondaryKsnDrive("F:");
            Assert.Equal("", KSNSettings.GetSyncRequiredDrives());

            // Cancelling the setup, at once or after an OK, gives null.
            using (Answer("Cancel"))
                Assert.Null(KSNSettings.InitSecondaryKsnDrive("3", "Line 3"));
            using (Answer("OK", "Cancel"))
                Assert.Null(KSNSettings.InitSecondaryKsnDrive("3", "Line 3"));

            // The master is still found under another letter. Once its folder has no drive-letter
            // name, it is no longer listed as a drive, so the setup on G: fails and creates no
            // KSNDIR.
            Directory.Move("E:", "H:");
            Assert.True(KSNSettings.IsMasterKsnAvail());
            Directory.Move("H:", "master");
            Insert("G");
            using (Answer("OK", "OK", "Cancel"))
                Assert.Null(KSNSettings.InitSecondaryKsnDrive("3", "Line 3"));
            Assert.False(Directory.Exists("G:/KSNDIR"));
        }

        [Fact]
        public void SecondaryDriveTenKeepsItsOwnSequenceAndLogs()
        {
            OpenMaster("N10");
            Insert("F");
            using (Answer("OK"))
                Assert.Equal("F:", KSNSettings.InitSecondaryKsnDrive("10", "Line 10"));
            Assert.True(KSNSettings.CloseKsn());
            Directory.Delete("E:", true);
            KSNSettings.ResetAllData();

            Assert.True(KSNSettings.OpenKsn(true));
            Assert.Equal("10", KSNSettings.EquipCollection[0].Id);
            Assert.NotNull(KSNSettings.GetNewSerialNumber("N10"));
            Assert.True(KSNSettings.CloseKsn());
            Assert.Equal("1000", DriveSequence("F:", "2"));
            Assert.Contains(",10,KSNSettings,KSN Dataset Loaded,Line 10,10,", File.ReadAllText(Path.Combine(LocalKsnDir, "LogDataset.csv")));
        }

        [Fact]
        public void LogsAreGatheredIntoTheDatasetOnce()
        {
            // With no algorithms, OpenMaster adds no products, which is enough for the logging
            // checks.
            OpenMaster();
            KSNSettings.WriteLogMessage("Test", "Door fitted", "Door", "0100010008");
            KSNSettings.WriteLogFile("raw line", true);
            Assert.True(KSNSettings.CloseKsn());
            // With the local directory and the loaded data gone, the logs exist only on the drive,
            // so the uploads must read them from there.
            Directory.Delete(LocalKsnDir, true);
            KSNSettings.ResetAllData();

            using (Answer("OK"))
                Assert.True(KSNSettings.UploadLogDataset());
            // A second upload of the same logs must add nothing, so each line appears exactly once
            // in the dataset.
            using (Answer("OK"))
                Assert.True(KSNSettings.UploadLogDataset());
            string dataset = File.ReadAllText(Path.Combine(LocalKsnDir, "LogDataset.csv"));
            Assert.Single(dataset.Split('\n'), l => l.Contains(",1,Test,Door fitted,Door,0100010008,"));
            // The dataset is split on the newline character alone, so each CRLF line keeps its
            // carriage return at the end.
            Assert.Single(dataset.Split('\n'), l => l.EndsWith(",1,raw line\r"));
            Directory.Delete("E:", true);
            // Without the drive, the upload fails after its dialogs are answered OK, Abort and
            // Cancel.
            using (Answer("OK", "Abort", "Cancel"))
                Assert.False(KSNSettings.UploadLogDataset());
        }

        [Fact]
        public void DataFilesRoundTrip()
        {
            OpenMaster();
            // GetEquipKeys lists the master first, which Skip(1) leaves out, so only the added
            // entry is compared. Its Sync value round-trips as the text False.
            var equips = KSNSettings.GetEquipKeys("E:");
            equips.Add(new EquipInfo { Id = "3", Name = "Line 3", Sync = false, Guid = "{G}" });
            Assert.True(KSNSettings.WriteEquipKeys("E:", equips));
            Assert.Equal("3,Line 3,False,{G}", string.Join(",", KSNSettings.GetEquipKeys("E:").Select(ei => ei.Id + "," + ei.Name + "," + ei.Sync + "," + ei.Guid).Skip(1)));
            DateTime date = new DateTime(2026, 12, 11, 8, 30, 0);
            Assert.True(KSNSettings.WriteProducts("E:", new List<ProductInfo> { new ProductInfo { Id = "7", Name = "Gate", Sequencer = "1", SNlast = "X", Date = date } }));
            // Reading back after the write shows that the date and the batch week survive the file
            // format.
            Assert.Equal(date, KSNSettings.GetProducts("E:").Single(pi => pi.Name == "Gate" && pi.SNlast == "X").Date);
            Assert.True(KSNSettings.WriteSequencers("E:", new List<SequencerInfo> { new SequencerInfo { Id = "9", Category = "C", Algorithm = "N9", Init = "10", BatchWeek = 2650, Sequence = "12", Date = date } }));
            Assert.Equal(2650, KSNSettings.GetSequencers("E:").Single(si => si.Id == "9" && si.Sequence == "12").BatchWeek);
            // A drive with no KSN files gives null, not an empty list.
            Assert.Null(KSNSettings.GetEquipKeys("F:"));

            // After ResetAllData nothing is loaded: the KSN is invalid, the equipment list is
            // null, and product lookups give null.
            KSNSettings.ResetAllData();
            Assert.False(KSNSettings.IsValidKsn);
            Assert.Null(KSNSettings.EquipCollection);
            Assert.Null(KSNSettings.GetProductId("Gate"));
        }
    }
}
