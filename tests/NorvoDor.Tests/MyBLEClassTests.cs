/*
 * Exercises MyBLEClass against a SimulatedPeripheral standing in for the door, covering scanning,
 * connecting with retries, reconnecting, pairing, reads and writes by UUID, notifications and hex
 * formatting. xUnit builds a fresh instance per test: the constructor captures Console output in a
 * StringWriter, adds the door's three characteristics and initialises the watcher, and most
 * assertions then search that captured text. Connect brings the door into range before calling
 * ConnectDeviceByAddress, so tests that need a live link begin with it. Dispose restores the real
 * console and takes the door out of range so the next test starts with no reachable door.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GenericHid;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The tests share the console, the simulated radio and KSNSettings' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvoDor.Tests
{
    public class MyBLEClassTests : IDisposable
    {
        /// <summary>
        /// Service holds WakeUp and Notify, while Name lives in the 0x1800 service added in the
        /// constructor, which gives the door two services.
        /// </summary>
        static readonly Guid Service = new Guid("13370001-ddee-7fdc-a9bb-5a11f5a467ea");
        static readonly Guid WakeUp = new Guid("13378002-ddee-7fdc-a9bb-5a11f5a467ea");
        static readonly Guid Notify = new Guid("13378003-ddee-7fdc-a9bb-5a11f5a467ea");
        static readonly Guid Name = new Guid("00002a00-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// The class prints this as 56:34:12:EE:FF:C0:00:00: eight bytes, least significant first.
        /// </summary>
        const ulong Address = 0xC0FFEE123456;

        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        readonly SimulatedPeripheral door = new SimulatedPeripheral("NorvoDoor", Address);
        readonly GattCharacteristic wakeUp, notify;
        readonly MyBLEClass ble = new MyBLEClass { device_to_connect = "NorvoDoor" };

        public MyBLEClassTests()
        {
            // The synchronized wrapper keeps writes into the shared StringWriter from interleaving
            // when several writers log at once.
            Console.SetOut(TextWriter.Synchronized(output));
            // WakeUp is write-only and Notify is notify-only, so later tests can check that
            // reading WakeUp and writing Notify are refused.
            wakeUp = door.AddCharacteristic(Service, WakeUp, GattCharacteristicProperties.Write, new byte[0]);
            notify = door.AddCharacteristic(Service, Notify, GattCharacteristicProperties.Notify, new byte[0]);
            door.AddCharacteristic(new Guid("00001800-0000-1000-8000-00805f9b34fb"), Name, GattCharacteristicProperties.Read, new byte[] { 0x44, 0x6F });
            ble.InitializeAdvertisementWatcher();
        }

        public void Dispose()
        {
            Console.SetOut(console);
            door.LeaveRange();
        }

        async Task Connect()
        {
            door.EnterRange();
            await ble.ConnectDeviceByAddress(Address, 3);
        }

        [Fact]
        public async Task ScanFindsTheNamedDeviceAndStops()
        {
            // A second advertiser the scan must ignore. Dispose does not remove it, so the test
            // deletes it from the static Peripherals list itself.
            new SimulatedPeripheral("Other", 0x1111).EnterRange();
            door.EnterRange();
            ble.StartAdvertisementWatcher();
            await ble.DeviceFoundAsync(5);
            // Gives the watcher time to stop after the match before its status is printed.
            await Task.Delay(300);
            ble.WatcherStatus();
            SimulatedPeripheral.Peripherals.RemoveAll(p => p.Name == "Other");
            Assert.True(ble.device_found);
            Assert.True(ble.BluetoothLEAdvertisingCollection.ContainsKey(Address));
            Assert.Contains("NorvoDoor(56:34:12:EE:FF:C0:00:00) |-60 dBm | 2 Services", output.ToString());
            // The status must be the very last output, which proves nothing was logged after the
            // watcher stopped.
            Assert.EndsWith("BleWatcher status: Stopped\r\n", output.ToString());
        }

        [Fact]
        public async Task ScanTimesOutWhenTheDeviceIsNotInRange()
        {
            ble.StartAdvertisementWatcher();
            // The door never entered range, so the wait runs out and the class logs timeout=0.
            await ble.DeviceFoundAsync(2);
            ble.StopAdvertisementWatcher();
            Assert.False(ble.device_found);
            Assert.Contains("timeout=0", output.ToString());
        }

        [Fact]
        public async Task ConnectListsServicesWakesUpAndEnablesNotifications()
        {
            await Connect();
            // Connecting must write the byte 0x76 to WakeUp.
            Assert.Equal(0x76, wakeUp.Value[0]);
            Assert.Equal(BluetoothConnectionStatus.Connected, ble.bluetoothLEDevice.ConnectionStatus);
            Assert.Contains("\tchar: " + Notify + " | property: Notify", output.ToString());
            Assert.Contains("NorvoDoor(56:34:12:EE:FF:C0:00:00) is connected", output.ToString());
            // The notification payload is logged as "0x AB 01".
            notify.Send(new byte[] { 0xAB, 0x01 });
            Assert.Contains(":\t 0x AB 01\r\n", output.ToString());
            // Leaving range while connected must be reported in the log.
            door.LeaveRange();
            Assert.Contains("is disconnected", output.ToString());
        }

        [Fact]
        public async Task ConnectRetriesUntilTheDeviceIsInRange()
        {
            // Address 0x42 never appears, so the call must return rather than throw, and reads on
            // the unknown 0x43 return null.
            await ble.ConnectDeviceByAddress(0x42, 2);
            Assert.Null(await ble.ReadValueByUUID(0x43, Name));
            Assert.Null(await ble.ReadValueByUUID(0x43, new Guid("00001800-0000-1000-8000-00805f9b34fb"), Name));
            // The door appears 300 ms after the attempt starts, so the connect only succeeds if it
            // keeps retrying.
            Task later = Task.Delay(300).ContinueWith(_ => door.EnterRange());
            await ble.ConnectDeviceByAddress(Address, 3);
            await later;
            Assert.Equal(0x76, wakeUp.Value[0]);
            Assert.DoesNotContain("ConnectDeviceByAddress Exception", output.ToString());
        }

        [Fact]
        public async Task ReconnectAfterADisconnectAndAfterAnotherDevice()
        {
            await Connect();
            door.LeaveRange();
            // Emptying WakeUp means the next assertion passes only if reconnecting wrote 0x76
            // again.
            wakeUp.Send(new byte[0]);
            await Connect();
            Assert.Equal(0x76, wakeUp.Value[0]);

            var gate = new SimulatedPeripheral("Gate", 0x2222);
            gate.EnterRange();
            // Switching to another device, which then vanishes, must leave reads on the door's
            // address returning null until the door is reconnected.
            await ble.ConnectDeviceByAddress(0x2222, 1);
            gate.LeaveRange();
            Assert.Null(await ble.ReadValueByUUID(Address, Name));
            wakeUp.Send(new byte[0]);
            await Connect();
            Assert.Equal(0x76, wakeUp.Value[0]);
            Assert.Equal(new byte[] { 0x44, 0x6F }, await ble.ReadValueByUUID(Address, Name));
            Assert.DoesNotContain("ConnectDeviceByAddress Exception", output.ToString());
        }

        [Fact]
        public async Task PairShowAndUnpair()
        {
            await Connect();
            Assert.True(await ble.PairDevice());
            ble.DeviceInformation();
            Assert.Contains("IsPaired?      True", output.ToString());
            Assert.True(await ble.UnpairDevice());
            Assert.False(ble.device_paired);
        }

        [Fact]
        public async Task ReadAndWriteByUuid()
        {
            await Connect();
            Assert.Equal(new byte[] { 0x44, 0x6F }, await ble.ReadValueByUUID(Address, Name));
            // WakeUp lacks Read, so the read yields null. Notify lacks Write, so the write below
            // yields false.
            Assert.Null(await ble.ReadValueByUUID(Address, WakeUp));
            Assert.True(await ble.WriteValueByUUID(Address, Service, WakeUp, new byte[] { 1, 2 }));
            Assert.False(await ble.WriteValueByUUID(Address, Service, Notify, new byte[] { 1 }));
            Assert.Equal(new byte[] { 0x44, 0x6F }, await ble.ReadValueByUUID(Address, new Guid("00001800-0000-1000-8000-00805f9b34fb"), Name));
            Assert.Null(await ble.ReadValueByUUID(Address, Service, WakeUp));
            Assert.Equal(new byte[] { 1, 2 }, wakeUp.Value);
        }

        [Fact]
        public async Task DisabledNotificationsNoLongerArrive()
        {
            await Connect();
            // After notifications are disabled, a sent value must not reach the log.
            await ble.DisableNotification(Address, Notify);
            notify.Send(new byte[] { 0xCD });
            Assert.DoesNotContain("0x CD", output.ToString());
        }

        [Fact]
        public void HexFormats()
        {
            // One becomes 01 followed by seven zero bytes, because the address is printed least
            // significant byte first.
            Assert.Equal("01:00:00:00:00:00:00:00", ble.HexAddress(1));
            Assert.Equal("0A-FF", ble.HexString(new byte[] { 0x0A, 0xFF }, "-"));
            // An empty array gives an empty string, not a lone separator.
            Assert.Equal("", ble.HexString(new byte[0], " "));
        }
    }
}
