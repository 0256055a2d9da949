// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth, .Advertisement,
// .GenericAttributeProfile, Windows.Devices.Enumeration, Windows.Storage.Streams) and its radio,
// compiled into GenericHid when not building on Windows. Only the members MyBLEClass uses.
// A caller puts SimulatedPeripheral objects in range; every answer comes from them.
namespace Windows.Foundation
{
   public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
   /// <summary>
   /// The interface is empty in this stub, while the Windows IBuffer has Capacity and Length.
   /// </summary>
   public interface IBuffer { }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
   using global::Windows.Storage.Streams;

   public static class WindowsRuntimeBufferExtensions
   {
      class ByteBuffer : IBuffer
      {
         public byte[] Bytes;
      }

      /// <summary>
      /// This stub copies the array into the buffer, so later changes to the source array don't
      /// show through it. The library's AsBuffer wraps the same array without copying.
      /// </summary>
      public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer { Bytes = (byte[])source.Clone() };

      /// <summary>
      /// This stub can read back only a buffer made by its own AsBuffer; any other IBuffer throws
      /// InvalidCastException. The library's ToArray reads any IBuffer.
      /// </summary>
      public static byte[] ToArray(this IBuffer source) => (byte[])((ByteBuffer)source).Bytes.Clone();
   }
}

namespace Windows.Devices.Enumeration
{
   using System.Collections.Generic;
   using System.Threading.Tasks;

   public class DeviceInformation
   {
      public string Id { get; internal set; }
      public string Name { get; internal set; }
      public IReadOnlyDictionary<string, object> Properties { get; internal set; }
      public DeviceInformationPairing Pairing { get; internal set; }
   }

   public class DeviceInformationPairing
   {
      internal Bluetooth.SimulatedPeripheral Peripheral;

      public bool CanPair => Peripheral.CanPair && !Peripheral.IsPaired;
      public bool IsPaired => Peripheral.IsPaired;

      /// <summary>
      /// This stub returns a plain Task with no result and silently does nothing when the
      /// peripheral can't pair or is out of range. On Windows, PairAsync gives a
      /// DevicePairingResult whose Status reports the outcome.
      /// </summary>
      public Task PairAsync()
      {
         if (CanPair && Peripheral.InRange) Peripheral.IsPaired = true;
         return Task.CompletedTask;
      }

      /// <summary>
      /// This stub returns a plain Task, while Windows returns a DeviceUnpairingResult.
      /// </summary>
      public Task UnpairAsync()
      {
         Peripheral.IsPaired = false;
         return Task.CompletedTask;
      }
   }
}

namespace Windows.Devices.Bluetooth
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading.Tasks;
   using Windows.Devices.Bluetooth.GenericAttributeProfile;
   using Windows.Devices.Enumeration;
   using Windows.Foundation;

   // A peripheral that the simulated radio can reach while it is in range.
   public class SimulatedPeripheral
   {
      public static readonly List<SimulatedPeripheral> Peripherals = new List<SimulatedPeripheral>();

      public string Name;
      public ulong Address;
      public short RawSignalStrengthInDBm = -60;
      public bool CanPair = true;
      public bool IsPaired;
      public bool InRange => Peripherals.Contains(this);
      internal readonly List<GattDeviceService> Services = new List<GattDeviceService>();
      internal event Action Disconnected;

      public SimulatedPeripheral(string name, ulong address)
      {
         Name = name;
         Address = address;
      }

      public GattCharacteristic AddCharacteristic(Guid serviceUuid, Guid uuid, GattCharacteristicProperties properties, byte[] value)
      {
         GattDeviceService service = Services.FirstOrDefault(s => s.Uuid == serviceUuid);
         if (service == null) Services.Add(service = new GattDeviceService { Uuid = serviceUuid, Peripheral = this });
         GattCharacteristic c = new GattCharacteristic { Uuid = uuid, CharacteristicProperties = properties, Value = value, Peripheral = this };
         service.Characteristics.Add(c);
         return c;
      }

      public void EnterRange()
      {
         lock (Peripherals) if (!InRange) Peripherals.Add(this);
      }

      public void LeaveRange()
      {
         lock (Peripherals) Peripherals.Remove(this);
         Disconnected?.Invoke();
      }
   }

   public enum BluetoothConnectionStatus { Disconnected = 0, Connected = 1 }

   public class BluetoothLEDevice : IDisposable
   {
      readonly SimulatedPeripheral peripheral;
      BluetoothConnectionStatus status;
      bool disposed;
      // a disposed device, as a closed WinRT object, throws ObjectDisposedException
      public BluetoothConnectionStatus ConnectionStatus => disposed ? throw new ObjectDisposedException(nameof(BluetoothLEDevice)) : status;
      public string Name => peripheral.Name;
      public ulong BluetoothAddress => peripheral.Address;
      public DeviceInformation DeviceInformation { get; }
      public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

      BluetoothLEDevice(SimulatedPeripheral p)
      {
         peripheral = p;
         // In this stub, the Id holds only the peripheral's address after the prefix. On Windows
         // it also carries the local radio's address, joined to the device's address by a dash.
         DeviceInformation = new DeviceInformation
         {
            Id = "BluetoothLE#BluetoothLE" + string.Join(":", BitConverter.GetBytes(p.Address).Take(6).Reverse().Select(b => b.ToString("x2"))),
            Name = p.Name,
            Properties = new Dictionary<string, object> { { "System.Devices.Aep.Bluetooth.Le.IsConnectable", true } },
            Pairing = new DeviceInformationPairing { Peripheral = p }
         };
         p.Disconnected += () => SetStatus(BluetoothConnectionStatus.Disconnected);
      }

      // null when no peripheral with that address is in range, as on Windows
      public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address)
      {
         lock (SimulatedPeripheral.Peripherals)
         {
            SimulatedPeripheral p = SimulatedPeripheral.Peripherals.FirstOrDefault(x => x.Address == address);
            return Task.FromResult(p == null ? null : new BluetoothLEDevice(p));
         }
      }

      // Asking for the services opens the connection.
      public Task<GattDeviceServicesResult> GetGattServicesAsync()
      {
         if (disposed) throw new ObjectDisposedException(nameof(BluetoothLEDevice));
         if (!peripheral.InRange)
            return Task.FromResult(new GattDeviceServicesResult { Status = GattCommunicationStatus.Unreachable, Services = new List<GattDeviceService>() });
         SetStatus(BluetoothConnectionStatus.Connected);
         return Task.FromResult(new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = peripheral.Services.ToList() });
      }

      void SetStatus(BluetoothConnectionStatus value)
      {
         if (disposed || status == value) return;
         status = value;
         ConnectionStatusChanged?.Invoke(this, null);
      }

      public void Dispose()
      {
         disposed = true;
         ConnectionStatusChanged = null;
      }
   }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading;
   using System.Threading.Tasks;
   using Windows.Foundation;

   public enum BluetoothLEScanningMode { Passive = 0, Active = 1 }

   public enum BluetoothLEAdvertisementWatcherStatus { Created = 0, Started = 1, Stopping = 2, Stopped = 3, Aborted = 4 }

   public class BluetoothLEAdvertisement
   {
      public string LocalName { get; internal set; }
      public IList<Guid> ServiceUuids { get; internal set; }
   }

   public class BluetoothLEAdvertisementReceivedEventArgs
   {
      public ulong BluetoothAddress { get; internal set; }
      public short RawSignalStrengthInDBm { get; internal set; }
      public BluetoothLEAdvertisement Advertisement { get; internal set; }
   }

   // Reports each peripheral in range about ten times a second while started.
   public class BluetoothLEAdvertisementWatcher
   {
      public BluetoothLEScanningMode ScanningMode { get; set; }
      public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;
      public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

      public void Start()
      {
         if (Status == BluetoothLEAdvertisementWatcherStatus.Started) return;
         Status = BluetoothLEAdvertisementWatcherStatus.Started;
         Task.Run(() =>
         {
            while (Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
               SimulatedPeripheral[] inRange;
               lock (SimulatedPeripheral.Peripherals) inRange = SimulatedPeripheral.Peripherals.ToArray();
               foreach (SimulatedPeripheral p in inRange.TakeWhile(_ => Status == BluetoothLEAdvertisementWatcherStatus.Started))
               {
                  Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                  {
                     BluetoothAddress = p.Address,
                     RawSignalStrengthInDBm = p.RawSignalStrengthInDBm,
                     Advertisement = new BluetoothLEAdvertisement
                     {
                        LocalName = p.Name,
                        // only the scan response of an active scan carries the service list
                        ServiceUuids = ScanningMode == BluetoothLEScanningMode.Active ? p.Services.Select(s => s.Uuid).ToList() : new List<Guid>()
                     }
                  });
               }
               Thread.Sleep(100);
            }
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
         });
      }

      /// <summary>
      /// This stub has no Stopped event, which the Windows watcher raises. Here the status only
      /// turns Stopped once the scan loop notices the change, up to about a tenth of a second
      /// later.
      /// </summary>
      public void Stop()
      {
         if (Status == BluetoothLEAdvertisementWatcherStatus.Started) Status = BluetoothLEAdvertisementWatcherStatus.Stopping;
      }
   }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Runtime.InteropServices.WindowsRuntime;
   using System.Threading.Tasks;
   using Windows.Foundation;
   using Windows.Storage.Streams;

   public enum GattCommunicationStatus { Success = 0, Unreachable = 1, ProtocolError = 2, AccessDenied = 3 }

   [Flags]
   public enum GattCharacteristicProperties
   {
      None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32,
      AuthenticatedSignedWrites = 64, ExtendedProperties = 128
   }

   public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1, Indicate = 2 }

   public class GattDeviceServicesResult
   {
      public GattCommunicationStatus Status { get; internal set; }
      public IReadOnlyList<GattDeviceService> Services { get; internal set; }
   }

   public class GattCharacteristicsResult
   {
      public GattCommunicationStatus Status { get; internal set; }
      public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
   }

   public class GattReadResult
   {
      public GattCommunicationStatus Status { get; internal set; }
      public IBuffer Value { get; internal set; }
   }

   public class GattWriteResult
   {
      public GattCommunicationStatus Status { get; internal set; }
   }

   public class GattValueChangedEventArgs
   {
      public DateTimeOffset Timestamp { get; internal set; }
      public IBuffer CharacteristicValue { get; internal set; }
   }

   public class GattDeviceService
   {
      public Guid Uuid { get; internal set; }
      internal Bluetooth.SimulatedPeripheral Peripheral;
      internal readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

      public Task<GattCharacteristicsResult> GetCharacteristicsAsync() => GetCharacteristicsForUuidAsync(null);

      public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid? uuid)
      {
         return Task.FromResult(new GattCharacteristicsResult
         {
            Status = Peripheral.InRange ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
            Characteristics = Characteristics.Where(c => uuid == null || c.Uuid == uuid).ToList()
         });
      }
   }

   public class GattCharacteristic
   {
      public Guid Uuid { get; internal set; }
      public GattCharacteristicProperties CharacteristicProperties { get; internal set; }
      public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;
      internal Bluetooth.SimulatedPeripheral Peripheral;
      GattClientCharacteristicConfigurationDescriptorValue configuration;

      // What the peripheral holds; a client's writes land here.
      public byte[] Value { get; internal set; }

      GattCommunicationStatus Check(GattCharacteristicProperties needed)
      {
         if (!Peripheral.InRange) return GattCommunicationStatus.Unreachable;
         return (CharacteristicProperties & needed) != 0 ? GattCommunicationStatus.Success : GattCommunicationStatus.ProtocolError;
      }

      public Task<GattReadResult> ReadValueAsync()
      {
         GattCommunicationStatus status = Check(GattCharacteristicProperties.Read);
         return Task.FromResult(new GattReadResult { Status = status, Value = status == GattCommunicationStatus.Success ? Value.AsBuffer() : null });
      }

      public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
      {
         GattCommunicationStatus status = Check(GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
         if (status == GattCommunicationStatus.Success) Value = value.ToArray();
         return Task.FromResult(new GattWriteResult { Status = status });
      }

      public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
      {
         // only a characteristic that can notify or indicate has the descriptor; each value needs its own property
         GattCharacteristicProperties needed = value == GattClientCharacteristicConfigurationDescriptorValue.Notify ? GattCharacteristicProperties.Notify
            : value == GattClientCharacteristicConfigurationDescriptorValue.Indicate ? GattCharacteristicProperties.Indicate
            : GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate;
         GattCommunicationStatus status = Check(needed);
         if (status == GattCommunicationStatus.Success) configuration = value;
         return Task.FromResult(status);
      }

      // The peripheral sends a new value; it reaches the client only while notifications are on.
      public void Send(byte[] value)
      {
         Value = value;
         if (configuration != GattClientCharacteristicConfigurationDescriptorValue.None)
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs { Timestamp = DateTimeOffset.Now, CharacteristicValue = value.AsBuffer() });
      }
   }
}
