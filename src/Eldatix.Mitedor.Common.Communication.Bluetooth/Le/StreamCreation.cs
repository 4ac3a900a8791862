/*
 * Finds a data channel on a GATT service and wraps it in streams. It reads the service's
 * characteristics, picks a notifying one as input and one writable without response as output,
 * subscribes to the input's notifications, and then builds CharacteristicStream objects. A failed
 * read, a missing characteristic or a refused subscription returns (false, null, null).
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Communication.Bluetooth.Le;

/// <summary>
/// Creates the input and output streams of a GATT service that offers a data channel:
/// a characteristic that notifies (input) and one that is written without response (output).
/// </summary>
internal static class StreamCreation
{
    public static async Task<(bool Success, Stream? InputStream, Stream? OutputStream)> TryCreateStreamsAsync(GattDeviceService service, CancellationToken cancellationToken)
    {
        var characteristicsResult = await service.GetCharacteristicsAsync();
        if (characteristicsResult.Status != GattCommunicationStatus.Success)
        {
            return (false, null, null);
        }

        var characteristics = characteristicsResult.Characteristics;
        // Both picks take the first match in the returned order, so a characteristic with both
        // Notify and WriteWithoutResponse can be picked for both roles.
        var input = characteristics.FirstOrDefault(c => c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify));
        var output = characteristics.FirstOrDefault(c => c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse));
        if (input == null || output == null)
        {
            return (false, null, null);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Writing Notify to the client characteristic configuration descriptor turns notifications
        // on. The token is checked just before this write and is not passed to it.
        var subscribeStatus = await input.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
        if (subscribeStatus != GattCommunicationStatus.Success)
        {
            Log.Write(LogLevel.Warning, "Could not subscribe characteristic ({0}): {1}", input.Uuid, subscribeStatus);
            return (false, null, null);
        }

        // When both roles fall to the same characteristic object, one stream serves as input and
        // output, and the caller gets that instance twice.
        if (input == output)
        {
            var stream = new CharacteristicStream(input, true, true);
            return (true, stream, stream);
        }

        return (true, new CharacteristicStream(input, true, false), new CharacteristicStream(output, false, true));
    }
}
