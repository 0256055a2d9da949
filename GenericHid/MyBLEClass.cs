/*
 * Finds, connects to and talks with one Bluetooth LE device at a time through the Windows Runtime
 * Bluetooth APIs. An advertisement watcher records named advertisers by address and stops when the
 * name in device_to_connect appears, which DeviceFoundAsync polls for. ConnectDeviceByAddress then
 * opens the device by its 64-bit address, caches its GATT services and characteristics, writes a
 * fixed payload and enables notifications. The read, write and notification helpers work on those
 * per-address caches. InitializeAdvertisementWatcher must run before connecting, because it is the
 * only place the characteristic cache is created. Results and events are reported on the console.
 */
namespace GenericHid
{
   using Windows.Devices.Bluetooth;
   using Windows.Devices.Bluetooth.GenericAttributeProfile;
   using Windows.Devices.Bluetooth.Advertisement;
   using Windows.Devices.Enumeration;
   using Windows.Storage.Streams;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading.Tasks;
   using System;
   using System.Runtime.InteropServices.WindowsRuntime;
   using System.Threading;

   public class MyBLEClass
   {
      /// <summary>
      /// Devices opened by ConnectDeviceByAddress, keyed by Bluetooth address; the constructor
      /// creates it, so it exists even before the watcher is initialized.
      /// </summary>
      public Dictionary<ulong, BluetoothLEDevice> bluetoothLEDeviceCollection;
      /// <summary>
      /// Cached characteristics per device: address, then service UUID, then characteristic UUID.
      /// It stays null until InitializeAdvertisementWatcher runs, so connecting or writing before
      /// that throws NullReferenceException.
      /// </summary>
      public Dictionary<ulong, Dictionary<Guid, Dictionary<Guid, GattCharacteristic>>> BluetoothLEServiceCharacteristicCollection;
      /// <summary>
      /// Latest advertisement seen from each address that sent a non-blank local name; a newer one
      /// replaces the older.
      /// </summary>
      public Dictionary<ulong, BluetoothLEAdvertisementReceivedEventArgs> BluetoothLEAdvertisingCollection { get; private set; }
      private BluetoothLEAdvertisementWatcher bleWatcher = null;

      /// <summary>
      /// Exact local name that OnAdvertisementReceived compares against; with the default empty
      /// value no advertisement can match, because blank names are skipped.
      /// </summary>
      public string device_to_connect = "";
      /// <summary>
      /// Set by the watcher callback and polled by DeviceFoundAsync; nothing in the shown code
      /// resets it to false.
      /// </summary>
      public bool device_found = false;
      public bool device_paired = false;

      /// <summary>
      /// Current device, reassigned by nearly every per-address method to the device looked up for
      /// that address, so it follows the most recent call.
      /// </summary>
      public BluetoothLEDevice bluetoothLEDevice;
      /// <summary>
      /// Characteristic last chosen by EnableNotification; AddValueChangedHandler reads it, so it
      /// must be set first.
      /// </summary>
      private GattCharacteristic selectedCharacteristic;
      private GattCharacteristic registeredCharacteristic;
      
      /// <summary>
      /// HRESULT values compared with Exception.HResult; unchecked lets the values above
      /// int.MaxValue wrap into negative ints.
      /// </summary>
      readonly int E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED = unchecked((int)0x80650003);
      readonly int E_BLUETOOTH_ATT_INVALID_PDU = unchecked((int)0x80650004);
      readonly int E_ACCESSDENIED = unchecked((int)0x80070005);
      readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710DF); // HRESULT_FROM_WIN32(ERROR_DEVICE_NOT_AVAILABLE)

      /// <summary>
      /// Shared by every PutTaskDelay call, so cancelling it cuts every pending one-second wait
      /// short at once.
      /// </summary>
      CancellationTokenSource tokenSource = new CancellationTokenSource();

      public MyBLEClass()
      {
         bluetoothLEDeviceCollection = new Dictionary<ulong, BluetoothLEDevice>();
      }

      public void InitializeAdvertisementWatcher()
      {
         // Both collections are created anew here, so calling this again drops every recorded
         // advertisement and cached characteristic.
         BluetoothLEAdvertisingCollection = new Dictionary<ulong, BluetoothLEAdvertisementReceivedEventArgs>();
         BluetoothLEServiceCharacteristicCollection = new Dictionary<UInt64, Dictionary<Guid, Dictionary<Guid, GattCharacteristic>>>();
         // Active scanning also asks advertisers for scan responses, which is often where the
         // local name is carried.
         bleWatcher = new BluetoothLEAdvertisementWatcher
         {
            ScanningMode = BluetoothLEScanningMode.Active
         };
         Console.Write("BleWatcher initialized\r\n");
         WatcherStatus();
         // The handler is attached after construction and before StartAdvertisementWatcher;
         // calling this method twice attaches it to a second watcher and orphans the first.
         bleWatcher.Received += OnAdvertisementReceived;
      }

      public void WatcherStatus()
      {
         switch (bleWatcher.Status)
         {
            case BluetoothLEAdvertisementWatcherStatus.Aborted:
               Console.Write("BleWatcher status: Aborted\r\n"); break;
            case BluetoothLEAdvertisementWatcherStatus.Created:
               Console.Write("BleWatcher status: Created\r\n"); break;
            case BluetoothLEAdvertisementWatcherStatus.Started:
               Console.Write("BleWatcher status: Started\r\n"); break;
            case BluetoothLEAdvertisementWatcherStatus.Stopped:
               Console.Write("BleWatcher status: Stopped\r\n"); break;
            case BluetoothLEAdvertisementWatcherStatus.Stopping:
               Console.Write("BleWatcher status: Stopping\r\n"); break;
         }
      }

      /// <summary>
      /// Runs on the watcher's callback thread for every advertisement while the watcher is
      /// started.
      /// </summary>
      public void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher w, BluetoothLEAdvertisementReceivedEventArgs btAdv)
      {
         // Advertisements whose local name is empty or only whitespace are ignored entirely: not
         // stored, not printed, never matched.
         if(btAdv.Advertisement.LocalName.Trim() != "")
         {
            // Check if the dictionary contains this entry. If yes, overwrite the existing entry, else add new entry
            UInt64 addr = btAdv.BluetoothAddress;
            // The add-or-replace branch keeps just the newest advertisement per address and avoids
            // Add throwing on a repeat address.
            if (BluetoothLEAdvertisingCollection.Keys.Contains(addr))
            {
               BluetoothLEAdvertisingCollection[addr] = btAdv;
            }
            else
            {
               BluetoothLEAdvertisingCollection.Add(addr, btAdv);
            }

            Console.Write(string.Format("{0}({1}) |{2} dBm | {3} Services\r\n", 
               btAdv.Advertisement.LocalName, 
               HexAddress(btAdv.BluetoothAddress),
               btAdv.RawSignalStrengthInDBm, 
               btAdv.Advertisement.ServiceUuids.Count.ToString())
            );
            // The comparison uses the untrimmed name and is case-sensitive, so the name must match
            // device_to_connect exactly.
            if (btAdv.Advertisement.LocalName == device_to_connect)
            {
               // Stopping first prevents more callbacks after the target is found; device_found is
               // what lets the polling loop end.
               StopAdvertisementWatcher();
               device_found = true; // exit DeviceFoundAsync
            }
         }
      }

      public void StartAdvertisementWatcher()
      {
         bleWatcher.Start();
         Console.Write("BleWatcher started\r\n");
      }
      public void StopAdvertisementWatcher()
      {
         bleWatcher.Stop();
         Console.Write("BleWatcher stopped\r\n");
      }

      /// <summary>
      /// Polls device_found about once per second for up to timeout rounds. For timeout 3 it prints
      /// 2, 1 and 0, waiting after each, then returns after about three seconds. It returns the
      /// same way whether or not the device was found, so the caller must check device_found; zero
      /// or a negative timeout returns at once.
      /// </summary>
      public async Task DeviceFoundAsync(int timeout)
      {
         while (timeout-- > 0)
         {
            if (device_found)
               return;
            Console.Write("timeout=" + timeout.ToString() + "\r\n");
            await PutTaskDelay();
         }
      }

      /// <summary>
      /// Waits one second. Cancellation and any other exception are swallowed, so callers always
      /// continue as if the delay had finished.
      /// </summary>
      public async Task PutTaskDelay()
      {
         try
         {
            await Task.Delay(1000, tokenSource.Token);
         }
         catch (TaskCanceledException) { }
         catch (Exception) { }
      }

      /// <summary>
      /// Forgets the current device. Its entries leave both caches before Dispose so no disposed
      /// object stays reachable by address. It returns true in every case.
      /// </summary>
      async Task<Boolean> ClearBluetoothLEDeviceAsync()
      {
         if (bluetoothLEDevice != null)
         {
            bluetoothLEDeviceCollection.Remove(bluetoothLEDevice.BluetoothAddress);
            // Reached only once a device has been opened, which requires this collection to exist,
            // so it cannot be null here.
            BluetoothLEServiceCharacteristicCollection.Remove(bluetoothLEDevice.BluetoothAddress);
         }
         bluetoothLEDevice?.Dispose();
         bluetoothLEDevice = null;
         return true;
      }

      /// <summary>
      /// Tries up to retry_time rounds to open, cache, set up and confirm a connection to address.
      /// Each round may open the device, then writes the payload, enables notifications and stops
      /// once the device reports Connected. Every failure is caught inside, so the caller sees only
      /// console output and must check the device collection or connection status itself.
      /// </summary>
      public async Task ConnectDeviceByAddress(UInt64 address, int retry_time)
      {
         try
         {
            for (int i = 0; i < retry_time; i++)
            {
               // If new device, clear previous device
               if (!bluetoothLEDeviceCollection.ContainsKey(address))
               {
                  // A different address replaces the current device, so only the current one is
                  // removed and disposed from the caches.
                  if (await ClearBluetoothLEDeviceAsync())
                  {
                     Console.Write(String.Format("Old device({0}) cleared\r\n", HexAddress(address)));
                  }
               }

               // A device is opened again when it was never opened or has dropped its connection;
               // a still-connected cached device is reused unchanged.
               if (!bluetoothLEDeviceCollection.ContainsKey(address) || !bluetoothLEDeviceCollection[address].ConnectionStatus.HasFlag(BluetoothConnectionStatus.Connected))
               {
                  try
                  {
                     // Returns null rather than throwing when no device is known at this address;
                     // that round then counts as one spent attempt.
                     bluetoothLEDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                     // No device answers at this address: wait 1 second and retry
                     if (bluetoothLEDevice == null) { await PutTaskDelay(); continue; }
                     // Every new device object gets its own subscription, so status changes are
                     // logged for each reopened device.
                     bluetoothLEDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

                     // If device has been connected, flush the previous device and replaced with new device
                     if (bluetoothLEDeviceCollection.ContainsKey(address))
                     {
                        bluetoothLEDeviceCollection[address] = bluetoothLEDevice;
                     }
                     // Device is connected for the first time
                     else
                     {
                        bluetoothLEDeviceCollection.Add(address, bluetoothLEDevice);
                     }
                     
                     // The characteristic cache must be filled before the write and
                     // EnableNotification below, which look characteristics up in it rather than
                     // querying the device.
                     await GetServicesCharacteristicsList(address);
                  }
                  catch (Exception ex) when (ex.HResult == E_DEVICE_NOT_AVAILABLE)
                  {
                     // Only an unavailable radio is handled here; any other exception leaves the
                     // loop and reaches the outer catch, ending all retries.
                     Console.Write("Bluetooth radio is not on\r\n");
                  }
               }
               else
               {
                  bluetoothLEDevice = bluetoothLEDeviceCollection[address];
               }

               try
               {
                  Console.Write("Send Wake Up\r\n");
                  // Writes a fixed byte payload to one characteristic of the custom service. If
                  // that service or characteristic was not discovered, the cache lookup throws and
                  // the empty catch skips the write.
                  await WriteValueByUUID(
                     address,
                     new Guid("13370001-ddee-7fdc-a9bb-5a11f5a467ea"),
                     new Guid("13378002-ddee-7fdc-a9bb-5a11f5a467ea"),
                     new byte[] { 0x76, 0x65, 0x6E, 0x64, 0x6F, 0x72, 0x20, 0x3D, 0x20, 0x43, 0x6F, 0x6E, 0x74, 0x6F, 0x73, 0x6F, 0x0D, 0x0A, 0x68, 0x77, 0x6D, 0x6F, 0x64, 0x65, 0x6C, 0x20, 0x3D, 0x20, 0x54, 0x55, 0x46, 0x20, 0x47, 0x41, 0x4D, 0x49, 0x4E, 0x47, 0x20, 0x46, 0x58, 0x35, 0x30, 0x36, 0x48, 0x0D, 0x0A, 0x64, 0x65, 0x76, 0x69, 0x63, 0x65, 0x5F, 0x69, 0x6E, 0x66, 0x6F, 0x20, 0x3D, 0x20, 0x31, 0x38, 0x59, 0x47, 0x42, 0x30, 0x4D, 0x32, 0x31, 0x32, 0x30, 0x31, 0x30, 0x31, 0x0D, 0x0A, 0x66, 0x77, 0x5F, 0x76, 0x65, 0x72, 0x3D, 0x33, 0x31, 0x32, 0x2E, 0x30, 0x30, 0x30, 0x2E, 0x32, 0x37, 0x2E, 0x30, 0x30, 0x57, 0x49, 0x4E, 0x2E, 0x42, 0x4C, 0x41, 0x43, 0x4B, 0x2E, 0x32, 0x2E, 0x33, 0x30, 0x2E, 0x31, 0x30, 0x30, 0x0D, 0x0A, 0x64, 0x65, 0x73, 0x69, 0x67, 0x6E, 0x5F, 0x6E, 0x61, 0x6D, 0x65, 0x3D, 0x41, 0x6E, 0x61, 0x68, 0x65, 0x69, 0x6D, 0x20, 0x31, 0x35, 0x0D, 0x0A, 0x75, 0x73, 0x62, 0x5F, 0x76, 0x69, 0x64, 0x3D, 0x30, 0x42, 0x30, 0x35, 0x0D, 0x0A, 0x75, 0x73, 0x62, 0x5F, 0x70, 0x69, 0x64, 0x3D, 0x31, 0x38, 0x31, 0x35, 0x0D, 0x0A, 0x75, 0x73, 0x62, 0x5F, 0x64, 0x65, 0x76, 0x70, 0x61, 0x74, 0x68, 0x3D, 0x55, 0x53, 0x42, 0x53, 0x54, 0x4F, 0x52, 0x5F, 0x43, 0x4F, 0x4D, 0x42, 0x49, 0x4E, 0x45, 0x44, 0x5F, 0x56, 0x49, 0x44, 0x5F, 0x30, 0x42, 0x30, 0x35, 0x26, 0x50, 0x49, 0x44, 0x5F, 0x31, 0x38, 0x31, 0x35, 0x26, 0x4D, 0x49, 0x5F, 0x30, 0x32, 0x23, 0x37, 0x26, 0x34, 0x32, 0x46, 0x46, 0x30, 0x35, 0x38, 0x35, 0x23, 0x63, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x31, 0x30, 0x30, 0x30, 0x30, 0x23, 0x73, 0x56, 0x65, 0x6E, 0x75, 0x73, 0x46, 0x68, 0x69, 0x64, 0x23, 0x7B, 0x4A, 0x35, 0x39, 0x36, 0x37, 0x33, 0x37, 0x36, 0x2D, 0x35, 0x33, 0x43, 0x36, 0x2D, 0x31, 0x31, 0x36, 0x31, 0x2D, 0x38, 0x46, 0x41, 0x37, 0x2D, 0x32, 0x32, 0x45, 0x33, 0x33, 0x34, 0x44, 0x42, 0x39, 0x44, 0x30, 0x44, 0x7D, 0x0D, 0x0A, 0x75, 0x73, 0x62, 0x5F, 0x70, 0x70, 0x3D, 0x30, 0x5C, 0x43, 0x4F, 0x4E, 0x54, 0x4F, 0x53, 0x4F, 0x43, 0x4F, 0x4D, 0x50, 0x55, 0x54, 0x45, 0x52, 0x5F, 0x49, 0x6E, 0x63, 0x2E, 0x23, 0x43, 0x6F, 0x6E, 0x74, 0x6F, 0x73, 0x6F, 0x20, 0x49, 0x6E, 0x74, 0x65, 0x6C, 0x28, 0x52, 0x29, 0x20, 0x53, 0x6D, 0x61, 0x72, 0x74, 0x20, 0x43, 0x6F, 0x6E, 0x6E, 0x65, 0x63, 0x74, 0x20, 0x54, 0x65, 0x63, 0x68, 0x6E, 0x6F, 0x6C, 0x6F, 0x67, 0x79, 0x20, 0x41, 0x67, 0x65, 0x6E, 0x74, 0x23, 0x35, 0x26, 0x32, 0x36, 0x38, 0x34, 0x66, 0x36, 0x33, 0x26, 0x30, 0x20, 0x00, 0x0D, 0x0A, 0x63, 0x50, 0x68, 0x6F, 0x6E, 0x65, 0x4E, 0x75, 0x6D, 0x62, 0x65, 0x72, 0x3D, 0x48, 0x65, 0x6C, 0x6C, 0x6F, 0x2D, 0x57, 0x6F, 0x72, 0x6C, 0x64, 0x0D, 0x0A, 0x64, 0x65, 0x6C, 0x69, 0x6D, 0x69, 0x74, 0x65, 0x72, 0x3D, 0x53, 0x4F, 0x48, 0x4F, 0x5F, 0x42, 0x4C, 0x45, 0x5F, 0x50, 0x52, 0x4F, 0x58, 0x49, 0x4D, 0x49, 0x54, 0x59, 0x5F, 0x49, 0x50, 0x5F, 0x41, 0x52, 0x52, 0x41, 0x59, 0x0D, 0x0A, 0x6C, 0x61, 0x6E, 0x5F, 0x6D, 0x61, 0x63, 0x3D, 0x34, 0x32, 0x3A, 0x46, 0x46, 0x3A, 0x35, 0x38, 0x3A, 0x38, 0x35, 0x3A, 0x43, 0x30, 0x3A, 0x30, 0x30, 0x0D, 0x0A, 0x74, 0x72, 0x61, 0x6E, 0x73, 0x66, 0x65, 0x72, 0x3D, 0x42, 0x4C, 0x45, 0x0D, 0x0A, 0x62, 0x61, 0x74, 0x74, 0x65, 0x72, 0x79, 0x5F, 0x60, 0x61, 0x70, 0x61, 0x63, 0x69, 0x74, 0x79, 0x3D, 0x30, 0x2E, 0x30, 0x30, 0x39, 0x41, 0x68, 0x0D, 0x0A, 0x70, 0x6F, 0x77, 0x65, 0x72, 0x5F, 0x70, 0x6F, 0x6C, 0x69, 0x63, 0x79, 0x3D, 0x41, 0x43, 0x0D, 0x0A, 0x00 }
                  );
               }
               catch { }

               try
               {
                  // Asks the device to send notifications from a second characteristic of the same
                  // service; a failure here does not stop the connection check below.
                  await EnableNotification(
                     address,
                     // Service UUID
                     new Guid("13370001-ddee-7fdc-a9bb-5a11f5a467ea"),
                     // Characteristic UUID
                     new Guid("13378003-ddee-7fdc-a9bb-5a11f5a467ea")
                  );
               }
               catch
               {
               }

               // Continuing straight away skips the delay, so a missing device entry retries
               // immediately.
               if (!bluetoothLEDeviceCollection.ContainsKey(address)) continue;
               // For success connection
               if (bluetoothLEDeviceCollection[address].ConnectionStatus.HasFlag(BluetoothConnectionStatus.Connected)) break;

               // Wait 1 second and retry
               await PutTaskDelay();
            }
         }
         catch
         {
            // Reached after an unexpected exception, which also abandons any remaining retries.
            Console.Write("ConnectDeviceByAddress Exception\r\n");
         }
      }

      /// <summary>
      /// Prints identity and pairing state of the current device; it does nothing if no device is
      /// open.
      /// </summary>
      public void DeviceInformation()
      {
         if (bluetoothLEDevice == null) return;
         DeviceInformation deviceInformation = bluetoothLEDevice.DeviceInformation;
         Console.Write("Device ID:     " + deviceInformation.Id.ToString() + "\r\n");
         Console.Write("Device Name:   " + deviceInformation.Name.ToString() + "\r\n");
         // These property keys are checked first because not every device reports them, and the
         // indexer would throw for a missing key.
         if (deviceInformation.Properties.ContainsKey("System.Devices.Aep.Bluetooth.Le.IsConnectable"))
            Console.Write("IsConnectable? " + deviceInformation.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"].ToString() + "\r\n");
         if (deviceInformation.Properties.ContainsKey("System.Devices.Aep.IsConnected"))
            Console.Write("IsConnected?   " + deviceInformation.Properties["System.Devices.Aep.IsConnected"].ToString() + "\r\n");
         Console.Write("CanPair?       " + deviceInformation.Pairing.CanPair.ToString() + "\r\n");
         Console.Write("IsPaired?      " + deviceInformation.Pairing.IsPaired.ToString() + "\r\n");
      }

      /// <summary>
      /// Pairs only if not already paired, then reads IsPaired again rather than the PairAsync
      /// result, so the return value and device_paired show the state after the attempt.
      /// </summary>
      public async Task<Boolean> PairDevice()
      {
         if (bluetoothLEDevice == null) return false;
         DeviceInformation deviceInformation = bluetoothLEDevice.DeviceInformation;
         if (!deviceInformation.Pairing.IsPaired)
         {
            await deviceInformation.Pairing.PairAsync();
         }
         device_paired = deviceInformation.Pairing.IsPaired;
         return device_paired;
      }

      /// <summary>
      /// Returns true when the device ends up unpaired: IsPaired is stored in device_paired and the
      /// negation is returned, so an already unpaired device also gives true.
      /// </summary>
      public async Task<Boolean> UnpairDevice()
      {
         if (bluetoothLEDevice == null) return false;
         DeviceInformation deviceInformation = bluetoothLEDevice.DeviceInformation;
         if (deviceInformation.Pairing.IsPaired)
         {
            await deviceInformation.Pairing.UnpairAsync();
         }
         return !(device_paired = deviceInformation.Pairing.IsPaired);
      }

      /// <summary>
      /// Formats the address as 8 hex byte pairs in the order BitConverter emits them, which on
      /// little-endian Windows is least significant first; 0x0000AABBCCDDEEFF gives
      /// FF:EE:DD:CC:BB:AA:00:00. The result is always 23 characters.
      /// </summary>
      public string HexAddress(UInt64 address)
      {
         string ret = "";
         byte[] bytes = BitConverter.GetBytes(address);
         foreach (byte b in bytes)
            ret += b.ToString("X2") + ":";
         // GetBytes always returns 8 bytes for a ulong, so this check always passes and only the
         // final colon is removed.
         if (ret.Length > 0)
            ret = ret.Substring(0, ret.Length - 1);

         return ret;
      }

      /// <summary>
      /// Joins the bytes as uppercase hex pairs with split between them; { 0x01, 0xAB } with " "
      /// gives "01 AB", and an empty array gives "".
      /// </summary>
      public string HexString(byte[] value, string split)
      {
         string ret = "";
         foreach(Byte v in value)
         {
            ret += v.ToString("X2") + split;
         }
         // Removes exactly one trailing character, which matches the single-character separators
         // callers pass.
         if (ret.Length > 0)
            ret = ret.Substring(0, ret.Length - 1);

         return ret;
      }

      /// <summary>
      /// Rebuilds the whole characteristic cache for one address from a fresh query and replaces
      /// the old entry, so characteristics that disappeared are dropped.
      /// </summary>
      public async Task GetServicesCharacteristicsList(UInt64 address)
      {
         if (bluetoothLEDeviceCollection.ContainsKey(address))
         {
            bluetoothLEDevice = bluetoothLEDeviceCollection[address];
            if (bluetoothLEDevice != null)
            {
               Dictionary<Guid, Dictionary<Guid, GattCharacteristic>> serviceCharacteristic = new Dictionary<Guid, Dictionary<Guid, GattCharacteristic>>();
               // A failed query still stores an empty service map below, which makes later lookups
               // for this address fail with KeyNotFoundException instead of finding stale data.
               GattDeviceServicesResult services = await bluetoothLEDevice.GetGattServicesAsync(); // Don't cache, we may have changed device
               if (services.Status == GattCommunicationStatus.Success)
               {
                  foreach (GattDeviceService service in services.Services)
                  {
                     Console.Write("service: " + service.Uuid.ToString() + "\r\n");
                     GattCharacteristicsResult characteristics = await service.GetCharacteristicsAsync();
                     // A service whose characteristic list cannot be read is left out of the cache
                     // rather than stored empty.
                     if (characteristics.Status == GattCommunicationStatus.Success)
                     {
                        Dictionary<Guid, GattCharacteristic> charUuids = new Dictionary<Guid, GattCharacteristic>();
                        foreach (GattCharacteristic c in characteristics.Characteristics)
                        {
                           // Add throws if one service reports the same characteristic UUID twice,
                           // and the Add below throws on a repeated service UUID; either exception
                           // leaves this method without updating the cache.
                           charUuids.Add(c.Uuid, c);

                           Console.Write("\tchar: " + c.Uuid.ToString() + " | property: " + c.CharacteristicProperties.ToString() + "\r\n" );
                           
                        }
                        serviceCharacteristic.Add(service.Uuid, charUuids);
                     }
                  }
               }
               BluetoothLEServiceCharacteristicCollection[address] = serviceCharacteristic;
            }
         }
         else
         {
            Console.Write("Device is not connected\r\n");
         }
      }

      /// <summary>
      /// Reads by characteristic UUID alone, querying the device live instead of using the cache;
      /// returns null if the address is unknown or the service query fails.
      /// </summary>
      public async Task<byte[]> ReadValueByUUID(UInt64 address, Guid uuid)
      {
         if (bluetoothLEDeviceCollection.ContainsKey(address))
         {
            bluetoothLEDevice = bluetoothLEDeviceCollection[address];
            if (bluetoothLEDevice != null)
            {
               // Get services with matching uuid
               GattDeviceServicesResult serviceResult = await bluetoothLEDevice.GetGattServicesAsync();
               if (serviceResult.Status == GattCommunicationStatus.Success)
               {
                  return await ReadValue(serviceResult.Services, uuid);
               }
            }
         }
         return null;
      }

      // Can't cache services, we will change the services during runtime
      public async Task<byte[]> ReadValue(IReadOnlyList<GattDeviceService> services, Guid uuid)
      {
         // Searches services in the order returned and stops at the first successful read; a
         // service whose read fails is passed over for the next one.
         foreach (GattDeviceService service in services)
         {
            GattCharacteristicsResult characteristicResult = await service.GetCharacteristicsForUuidAsync(uuid);

            // Find the matched UUID of Characteristic
            if (characteristicResult.Status == GattCommunicationStatus.Success)
            {
               // Read Characteristics
               if(characteristicResult.Characteristics.Count > 0)
               {
                  Console.Write("\r\n   Characteristic Read Data: ");
                  // Only the first characteristic with this UUID in each service is read.
                  GattReadResult readResult = await characteristicResult.Characteristics[0].ReadValueAsync();
                  if (readResult.Status == GattCommunicationStatus.Success)
                  {
                     byte[] buf = readResult.Value.ToArray();

                     Console.Write(HexString(buf, " "));
                     // Return named characteristic value
                     return buf;
                  }
                  Console.Write("\r\n");
               }
            }
         }
         // Null means no service had a readable characteristic with this UUID.
         return null;
      }

      /// <summary>
      /// Reads one characteristic from the cache filled by GetServicesCharacteristicsList, so it
      /// needs a prior connect. An unknown service or characteristic UUID throws
      /// KeyNotFoundException; a failed read returns null.
      /// </summary>
      public async Task<byte[]> ReadValueByUUID(UInt64 address, Guid service_uuid, Guid characteristic_uuid)
      { 
         if (BluetoothLEServiceCharacteristicCollection.ContainsKey(address))
         {
            // The address is checked only in the characteristic cache, so this lookup throws if
            // the device collection lacks an address the cache still holds.
            bluetoothLEDevice = bluetoothLEDeviceCollection[address];
            if (bluetoothLEDevice != null)
            {
               GattCharacteristic gc = BluetoothLEServiceCharacteristicCollection[address][service_uuid][characteristic_uuid];
               GattReadResult readResult = await gc.ReadValueAsync();

               if (readResult.Status == GattCommunicationStatus.Success)
               {
                  byte[] buf = readResult.Value.ToArray();
                  Console.Write("Characteristic Read Data: ");
                  Console.Write(HexString(buf, " "));
                  Console.Write("\r\n");
                  return buf;
               }
               else
               {
                  Console.Write("Characteristic Read failed\r\n");
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Writes the bytes to a cached characteristic and returns true only when the device confirms
      /// success; a failed write or unknown address returns false, and an unknown service or
      /// characteristic UUID throws.
      /// </summary>
      public async Task<Boolean> WriteValueByUUID(UInt64 address, Guid service_uuid, Guid characteristic_uuid, Byte[] value)
      {
         if (BluetoothLEServiceCharacteristicCollection.ContainsKey(address))
         {
            bluetoothLEDevice = bluetoothLEDeviceCollection[address];
            if (bluetoothLEDevice != null)
            {
               GattCharacteristic gc = BluetoothLEServiceCharacteristicCollection[address][service_uuid][characteristic_uuid];
               // WriteValueWithResultAsync reports the device's response status, which is what
               // decides the return value.
               GattWriteResult writeResult = await gc.WriteValueWithResultAsync(value.AsBuffer());

               
               if (writeResult.Status == GattCommunicationStatus.Success)
               {
                  Console.Write("write finished\r\n");
                  return true;
               }
            }
         }
         return false;
      }

      /// <summary>
      /// Subscribes the characteristic chosen by EnableNotification; every call adds one more
      /// subscription, so each value then reaches OnCharacteristicValueChanged once per call.
      /// </summary>
      void AddValueChangedHandler()
      {
         registeredCharacteristic = selectedCharacteristic;

         registeredCharacteristic.ValueChanged += OnCharacteristicValueChanged; 
      }

      /// <summary>
      /// Turns on notifications for a cached characteristic. The descriptor write comes first and
      /// the handler is attached only on success. Characteristics without the Notify property are
      /// skipped silently. An unknown UUID throws out of this method.
      /// </summary>
      public async Task EnableNotification(UInt64 address, Guid service_uuid, Guid characteristic_uuid)
      {
         if (bluetoothLEDeviceCollection.ContainsKey(address))
         {
            bluetoothLEDevice = bluetoothLEDeviceCollection[address];
            if (bluetoothLEDevice != null)
            {
               selectedCharacteristic = BluetoothLEServiceCharacteristicCollection[address][service_uuid][characteristic_uuid];
               if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
               {
                  try
                  {
                     // Writing Notify to the client configuration descriptor is what makes the
                     // device start sending value changes.
                     GattCommunicationStatus status = await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                     if (status == GattCommunicationStatus.Success)
                     {
                        AddValueChangedHandler();
                     }
                  }
                  catch (Exception ex)
                  {
                  }
               }
            }
         }
      }

      /// <summary>
      /// Turns notifications off for every cached characteristic with this UUID in any service of
      /// the device and detaches the handler from each one that accepted the change; a failed write
      /// leaves that handler attached.
      /// </summary>
      public async Task DisableNotification(UInt64 address, Guid uuid)
      {
         if (bluetoothLEDeviceCollection.ContainsKey(address))
         {
            bluetoothLEDevice = bluetoothLEDeviceCollection[address];
            if (bluetoothLEDevice != null)
            {
               // Throws KeyNotFoundException if the address has a device but no characteristic
               // cache entry.
               foreach (Dictionary<Guid, GattCharacteristic> characteristics in BluetoothLEServiceCharacteristicCollection[address].Values)
               {
                  if (characteristics.ContainsKey(uuid) && await characteristics[uuid].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None) == GattCommunicationStatus.Success)
                  {
                     characteristics[uuid].ValueChanged -= OnCharacteristicValueChanged;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Prints each notified value with its timestamp as space-separated hex bytes.
      /// </summary>
      private async void OnCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
      {
         Console.Write(string.Format("{0}:\t 0x {1}\r\n", args.Timestamp, HexString(args.CharacteristicValue.ToArray(), " ")));
      }

      /// <summary>
      /// Logs connect and disconnect events; the status argument is not read, the current state is
      /// taken from sender instead.
      /// </summary>
      private void OnConnectionStatusChanged(BluetoothLEDevice sender, object status)
      {
         if(sender.ConnectionStatus.HasFlag(BluetoothConnectionStatus.Connected))
         {
            Console.Write(sender.Name + "(" + HexAddress(sender.BluetoothAddress) + ") is connected \r\n");
         }
         else
         {
            Console.Write(sender.Name + "(" + HexAddress(sender.BluetoothAddress) + ") is disconnected \r\n");
         }
      }
   }
}
