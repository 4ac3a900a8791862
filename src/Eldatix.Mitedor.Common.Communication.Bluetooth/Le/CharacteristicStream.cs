using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Le;

internal class CharacteristicStream : Stream
{
    /// <summary>
    /// The characteristic which the stream represents.
    /// </summary>
    private readonly GattCharacteristic characteristic;

    /// <summary>
    /// If reading from the characteristic is supported, this will be the stream which the`ValueChanged` handler writes to, to simulate `ReadAsync`.
    /// </summary>
    private readonly BlockingStream inputStream;

    /// <summary>
    /// PDU = Protocol Data Unit. This is used to determine how many bytes can be transmitted in one go.
    /// 3 bytes of every PDU are taken by the ATT packet header.
    /// Supported in .net 9.0: https://learn.microsoft.com/en-us/dotnet/api/windows.devices.bluetooth.genericattributeprofile.gattsession.maxpdusize?redirectedfrom=MSDN&view=net-9.0-pp#Windows_Devices_Bluetooth_GenericAttributeProfile_GattSession_MaxPduSize
    /// </summary>
	private int maxPduSize;

    public override bool CanRead { get; }
    public override bool CanSeek => false;
    public override bool CanWrite { get; }
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public CharacteristicStream(GattCharacteristic characteristic, bool canRead, bool canWrite)
    {
        this.characteristic = characteristic;
        maxPduSize = characteristic.Service.Session.MaxPduSize;
        
        Log.Write(LogLevel.Information, "Created characteristic stream. Characteristic: {0}, CanRead: {1}, CanWrite: {2}, MaxPduSize: {3}", characteristic.Uuid, canRead, canWrite, maxPduSize);
        
        /*
		 * Changes to the PDU size may happen without warning, for example a BLE 4.1 configuration
		 * changes may cause the MTU limit to increase, therefore we need to re-negotiate/update
		 * this when it happens.
		 */
        characteristic.Service.Session.MaxPduSizeChanged += Session_MaxPduSizeChanged;
        
        CanRead = canRead;
        CanWrite = canWrite;

        if (CanRead)
        {
            inputStream = new BlockingStream(32);

            characteristic.ValueChanged += Characteristic_ValueChanged;
        }
    }

    private void Session_MaxPduSizeChanged(GattSession sender, object args)
    {
        Log.Write(LogLevel.Information, "MaxPduSize changed. Characteristic: {0}, MaxPduSize: {1} (was {2})", characteristic.Uuid, sender.MaxPduSize, maxPduSize);

        // Store the new MaxPduSize when the session value is changed.
        maxPduSize = sender.MaxPduSize;
    }

    private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        args.CharacteristicValue.AsStream().CopyTo(inputStream);
    }

    public override void Flush()
    {
        // No internal buffer => No Flushing required
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return (inputStream ?? throw new NotSupportedException()).Read(buffer, offset, count);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        try
        {
            var chunks = new ArraySegment<byte>(buffer, offset, count).Chunk(maxPduSize - 3); // Subtract 3 to allow for an ATT packet header
            foreach (var portion in chunks) 
                characteristic.WriteValueAsync(portion.AsBuffer(), GattWriteOption.WriteWithoutResponse).AsTask().GetAwaiter().GetResult();
        }
        catch (ObjectDisposedException oe)
        {
            Log.Write(LogLevel.Error, "Could not write to characteristic (disposed): {0}", oe.Message);
        }
        catch (COMException ce)
        {
            Log.Write(LogLevel.Error, "Could not write to characteristic (COM): {0}", ce.Message);
        }
        catch (ArgumentException ae)
        {
            Log.Write(LogLevel.Error, "Could not write to characteristic (argument): {0}. Max PDU size correct? {1}", ae.Message, maxPduSize);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            characteristic.Service.Session.MaxPduSizeChanged -= Session_MaxPduSizeChanged;

            if (CanRead)
            {
                characteristic.ValueChanged -= Characteristic_ValueChanged;

                inputStream?.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
