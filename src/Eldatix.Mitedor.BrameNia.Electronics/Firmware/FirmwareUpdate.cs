/*
 * Updates sensor module firmware over three routes: a text-line ISP exchange for root or
 * peripheral nodes, a framed binary ISP exchange for peripheral nodes whose IspProtocol is not 1,
 * and an IAP transfer of fixed-size packets closed by a CRC. In the text route the sending routine
 * and HandleLegacyIspData share one FirmwareUpdateProcess. The sender sets State, writes a command
 * through SendBytesAction and waits on WaitForResponseSemaphoreSlim, and the receiver matches each
 * reply line against State, moves State on and releases the semaphore. HandleIsp55Data plays the
 * receiver's role for the framed route and leaves the reply in ReceivedBytes for SendIspAsync. A
 * root node pauses normal packet receiving and runs a background line reader, while a peripheral
 * node is switched into and out of ISP mode through its parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Eldatix.Mitedor.BrameNia.Electronics.Box3;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using Eldatix.Mitedor.Common.Encoding;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    /// <summary>
    /// Extension methods on ISensorModule, IFirmwareUpdateIsp and IFirmwareUpdateIap. Every
    /// exchange for one module goes through that module's FWUpdateProcess, so only one update per
    /// module can run at a time.
    /// </summary>
    public static class FirmwareUpdate
    {
        /// <summary>
        /// Ends every text ISP command, and its two characters are the terminators that
        /// ReadStringLineBytesFromStreamReader splits replies on.
        /// </summary>
        private const string IspNewLine = "\r\n";

        /// <summary>
        /// Runs the text ISP update on a root node after it has accepted ISP mode. The
        /// IsNotRootNode, SetIspModeTimeout and SetIspModeError results are returned before any
        /// receive state is changed. A null sendBytesAction is replaced by a writer to the packet
        /// handler's output.
        /// </summary>
        public static async Task<IspFirmwareUpdateResult> UpdateFirmwareIspRootNodeAsync(this ISensorModule sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken, Action<byte[]> sendBytesAction = null)
        {
            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} with sensor module {1} ({2})", nameof(UpdateFirmwareIspRootNodeAsync), sensorModule.Name, sensorModule.NetworkAddress);
            if (!sensorModule.IsRootNode)
                return IspFirmwareUpdateResult.IsNotRootNode;

            var setIspModeResult = await sensorModule.SetIspModeAsync();
            if (setIspModeResult.IsTimeout)
                return IspFirmwareUpdateResult.SetIspModeTimeout;

            // Any non-zero reply value means the module refused ISP mode.
            if (setIspModeResult.Value != 0)
                return IspFirmwareUpdateResult.SetIspModeError;

            // Normal packet receiving is paused before the line reader starts, so the two do not
            // compete for the input stream. The finally block resumes it.
            sensorModule.BrameNiaClient.PacketHandler.PauseReceive();
            sensorModule.IsIspModeEnabled = true;

            // The default writer puts the bytes straight onto the output writer, with no packet
            // framing.
            sendBytesAction ??= bytesToSend => sensorModule.BrameNiaClient.PacketHandler.OutputWriter.Write(bytesToSend);

            // A fresh process object gives this run its own State, resend flag and semaphore.
            sensorModule.FWUpdateProcess = new FirmwareUpdateProcess{SendBytesAction = sendBytesAction};

            using var readAsStringTaskCancellationTokenSource = new CancellationTokenSource();
            // Background reader that is not awaited. It reads one line at a time and passes it to
            // HandleLegacyIspData, checking the completion state and the token only between lines.
            _ = Task.Run(() =>
                {
                    while (sensorModule.FWUpdateProcess.State is not IspState.Completed
                           && !readAsStringTaskCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        var receivedBytes = ReadStringLineBytesFromStreamReader(sensorModule.BrameNiaClient.PacketHandler.InputReader);
                        HandleLegacyIspData(sensorModule, receivedBytes);
                    }
                }, readAsStringTaskCancellationTokenSource.Token);

            IspFirmwareUpdateResult result;
            try
            {
                // Drives the whole exchange. Its waits are completed by the reader task through
                // the shared process.
                result = await sensorModule.UpdateFirmwareLegacyIspCommonAsync(firmwareBytes, progressReporter, cancellationToken);
            }
            finally
            {
                // Runs on success, on early error results and on exceptions, including
                // cancellation from the common routine. The reader loop is therefore told to stop
                // and receiving resumes in every case.
                readAsStringTaskCancellationTokenSource.Cancel();
                readAsStringTaskCancellationTokenSource.Dispose();

                // Cleared before receiving resumes, so the flag is already false when normal
                // packets flow again.
                sensorModule.IsIspModeEnabled = false;
                sensorModule.BrameNiaClient.PacketHandler.ResumeReceive();
            }

            return result;
        }

        /// <summary>
        /// Returns one reply line with its terminator. Bytes are read up to the first CR or LF, and
        /// if the next byte is the other terminator character it is taken as well. For example,
        /// "OK\r\n" comes back whole, while "0\n\n" yields "0\n" and leaves the second LF as the
        /// next line.
        /// </summary>
        private static byte[] ReadStringLineBytesFromStreamReader(PacketStreamReader packetStreamReader)
        {
            using var lineBytesMemoryStream = new MemoryStream();
            var newLineBytes = Encoding.ASCII.GetBytes(IspNewLine);
            byte receivedByte;

            // The do-while reads at least one byte, so a bare terminator becomes a one-byte line
            // that trims to an empty string in HandleLegacyIspData.
            do
            {
                receivedByte = packetStreamReader.ReadByte();
                lineBytesMemoryStream.WriteByte(receivedByte);
            } while (receivedByte != newLineBytes[0] && receivedByte != newLineBytes[1]);

            // Peek does not consume. The inequality test keeps "\r\r" or "\n\n" from being merged
            // into one line.
            var nextByte = packetStreamReader.Peek();
            if ((nextByte == newLineBytes[0] || nextByte == newLineBytes[1]) && nextByte != receivedByte)
                lineBytesMemoryStream.WriteByte(packetStreamReader.ReadByte());

            return lineBytesMemoryStream.ToArray();
        }

        /// <summary>
        /// Updates a peripheral node, called on its parent. IspProtocol 1 selects the text routine
        /// and any other value the framed routine. ISP mode is switched on through the parent
        /// before the transfer and off after it. The transfer's result is returned only when
        /// switching off is confirmed, or when it is done on the old Box3 route, and otherwise
        /// Error is returned.
        /// </summary>
        public static async Task<IspFirmwareUpdateResult> UpdateFirmwareIspPeripheralNodeAsync(this ISensorModule parentSensorModule, ISensorModule sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken, Action<byte[]> sendBytesAction = null, bool isAdditionalNewLineRequired = false)
        {
            // Stays 1 when the specific module does not implement IFirmwareUpdateIsp.
            byte isp_protocol = 1;
            if (sensorModule.SpecificSensorModule is IFirmwareUpdateIsp firmwareUpdater)
                isp_protocol = firmwareUpdater.IspProtocol;

            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} with sensor module {1} ({2})", nameof(UpdateFirmwareIspPeripheralNodeAsync), sensorModule.Name, sensorModule.NetworkAddress);

            if (sensorModule.IsRootNode)
                return IspFirmwareUpdateResult.IsRootNode;

            bool setIspMode = false;

            // ISP command to peripheral sensor modules inside Box3 is only supported with newer firmware.
            // Older versions need other method.
            var parentVersion = parentSensorModule.Information.FirmwareVersion.Version;
            // For a Box3 parent whose known version is below LegacyFirmwareVersion, command 8 is
            // sent with the target address bytes (BitConverter order) and a trailing 1. A null
            // version falls through to the normal request.
            if (parentSensorModule.SpecificSensorModule is Box3Sensor && parentVersion is not null && parentVersion < Box3Sensor.LegacyFirmwareVersion)
            {
                parentSensorModule.SendCommand(8, BitConverter.GetBytes(sensorModule.NetworkAddress).Concat(new byte[] { 1 }));
                // No reply is read on this route. The fixed two-second pause is the only wait
                // before firmware data is sent.
                await Task.Delay(2000);
                setIspMode = true;
            }
            else // Normal peripheral node
            {
                // Set ISP mode
                var setIspModeResult = await parentSensorModule.SetPeripheralIspModeAsync(sensorModule.NetworkAddress, true, isp_protocol);

                // On both failure returns IsIspModeEnabled and FWUpdateProcess are left untouched.
                if (setIspModeResult.IsTimeout)
                    return IspFirmwareUpdateResult.SetIspModeTimeout;

                if (setIspModeResult.Value != 0)
                    return IspFirmwareUpdateResult.SetIspModeError;

                setIspMode = true;
            }

            // Throws OperationCanceledException if cancellation was requested. At this point the
            // node has been switched on but no firmware byte has been sent.
            cancellationToken.ThrowIfCancellationRequested();

            if (setIspMode)
            {
                sensorModule.IsIspModeEnabled = true;

                // The default sender logs the bytes and sends them raw to the target module, not
                // to the parent.
                sendBytesAction ??= bytesToWrite =>
                {
                    if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "ISP ({0}): Sending {1}", sensorModule.NetworkAddress, bytesToWrite.ToOutputString(true));
                    sensorModule.SendRawBytes(bytesToWrite);
                };

                // Created before the transfer so that the framed route's SendIspAsync finds ISP
                // mode already enabled and reuses this process and sender.
                sensorModule.FWUpdateProcess = new FirmwareUpdateProcess
                {
                    SendBytesAction = sendBytesAction
                };

                var firmwareUpdateResult = isp_protocol == 1 ? await sensorModule.UpdateFirmwareLegacyIspCommonAsync(firmwareBytes, progressReporter, cancellationToken) : await sensorModule.UpdateFirmwareIsp55CommonAsync(firmwareBytes, progressReporter, cancellationToken);

                // The version is read again, and the same Box3 test decides how ISP mode is
                // switched off, matching how it was switched on.
                parentVersion = parentSensorModule.Information.FirmwareVersion.Version;
                if (parentSensorModule.SpecificSensorModule is Box3Sensor && parentVersion is not null && parentVersion < Box3Sensor.LegacyFirmwareVersion)
                { 
                    // new byte[1] supplies a single 0 after the address, the counterpart of the 1
                    // sent to switch on. As before, only a two-second pause follows and no reply
                    // is checked.
                    parentSensorModule.SendCommand(8, BitConverter.GetBytes(sensorModule.NetworkAddress).Concat(new byte[1]));
                    await Task.Delay(2000);
                    sensorModule.IsIspModeEnabled = false;
                    return firmwareUpdateResult;
                }
                var disableIspModeResult = await parentSensorModule.SetPeripheralIspModeAsync(sensorModule.NetworkAddress, false, isp_protocol);

                // Only a confirmed switch-off (no timeout and value 0) clears the flag and returns
                // the transfer result. Otherwise execution reaches the final Error, replacing even
                // an Ok result, and IsIspModeEnabled stays true.
                if (!disableIspModeResult.IsTimeout && disableIspModeResult.Value == 0)
                {
                    sensorModule.IsIspModeEnabled = false;
                    return firmwareUpdateResult;
                }
            } 

            return IspFirmwareUpdateResult.Error;
        }

        /// <summary>
        /// Text ISP transfer. It needs FWUpdateProcess with SendBytesAction set and a receiver
        /// feeding HandleLegacyIspData. The steps are: auto baud handshake, zero padding to a
        /// multiple of 4, then for each block of at most 4096 bytes a W command, data lines of up
        /// to 32 bytes with a checksum after each group, and a prepare-and-copy into flash. Unlock
        /// and erase happen once, before the first copy. A 16-byte program and a G command follow.
        /// </summary>
        private static async Task<IspFirmwareUpdateResult> UpdateFirmwareLegacyIspCommonAsync(this ISensorModule sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken)
        {

            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} with sensor module {1} ({2})", nameof(UpdateFirmwareLegacyIspCommonAsync), sensorModule.Name, sensorModule.NetworkAddress);

            using var firmwareBytesMemoryStream = new MemoryStream();
            // Copies the caller's bytes into an expandable stream, so padding can be appended
            // without changing the passed array.
            firmwareBytesMemoryStream.Write(firmwareBytes);

            var isErased = false;
            var isAutobaudSet = false;
            var autobaudCounter = 0;

            // Each attempt resets State to FirstSynchronized and sends "?". The receiver then
            // answers the synchronisation, clock and echo steps on its own. Five attempts of two
            // seconds are made, and after the fifth miss SetAutoBaudError is returned.
            // Cancellation throws from WaitAsync.
            while (!isAutobaudSet)
            {
                sensorModule.FWUpdateProcess.State = IspState.FirstSynchronized;
                sensorModule.FWUpdateProcess.SendBytesAction("?"u8.ToArray());
                if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Sending \"?\" for auto baud procedure.", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);

                // In the handshake the receiver releases the semaphore only after the echo-off
                // reply "0", which completes this wait.
                if (await sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(2000, cancellationToken))
                {
                    isAutobaudSet = true;
                    continue;
                }
                if (++autobaudCounter >= 5)
                    return IspFirmwareUpdateResult.SetAutoBaudError;
            }

            // Pads with zeros until the length is a multiple of 4. For example, 10 bytes gets two
            // zeros and becomes 12.
            long remainderFirmware = firmwareBytesMemoryStream.Length % 4;

            while (remainderFirmware > 0)
            {
                firmwareBytesMemoryStream.Seek(0, SeekOrigin.End);
                firmwareBytesMemoryStream.WriteByte(0);

                remainderFirmware = firmwareBytesMemoryStream.Length % 4;
            }

            // Rewinds to the start after padding, which left the position at the end.
            firmwareBytesMemoryStream.Seek(0, SeekOrigin.Begin);

            // Block sizing. A padded 10000-byte image gives maxSizeWrites 2 and a first block of
            // 4096. A 1000-byte image gives maxSizeWrites 0, so its single block is 1000 bytes.
            int maxSize = 4096;
            int maxSizeWrites = (int)(firmwareBytesMemoryStream.Length / maxSize);
            int maxSizeWriteCounter = 0;
            int writeToRamMaxBytes = maxSizeWrites > 0 ? maxSize : (int)firmwareBytesMemoryStream.Length;
            // The position is 0 here, so remainingBytes starts equal to writeToRamMaxBytes.
            int remainingBytes = (int)(writeToRamMaxBytes - (firmwareBytesMemoryStream.Position % writeToRamMaxBytes));
            // Absolute stream position at which the current RAM block ends. Reaching it triggers
            // the flash copy.
            int totalBytesShouldWrite = remainingBytes;
            var tempSendBytes = new byte[32];
            // lastVerifiedPosition follows the last checksum group answered OK, and
            // lastVerified4kPosition follows the last successful copy to flash. These are the two
            // rollback points.
            long lastVerifiedPosition = 0;
            long lastVerified4kPosition = 0;
            int lineCount = 0;
            int totalLineCount = 0;
            uint checksum = 0;
            int retries = 0;

            while (firmwareBytesMemoryStream.Position < firmwareBytesMemoryStream.Length)
            {
                // A W command is issued whenever the position sits on a 4096 boundary, but not
                // while FirmwareResendSwitch is set. Data rewound by a RESEND is therefore sent
                // again under the block already announced.
                if ((firmwareBytesMemoryStream.Position % maxSize) == 0 && maxSizeWriteCounter <= maxSizeWrites && !sensorModule.FWUpdateProcess.FirmwareResendSwitch)
                {
                    if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Sending command: W 268436224 {2} ", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, writeToRamMaxBytes);
                    // W gets five one-second tries, and failure ends the update with
                    // WriteToRamError.
                    if (!await IspWriteToRamAsync(sensorModule.FWUpdateProcess, writeToRamMaxBytes, 1000, 5)) return IspFirmwareUpdateResult.WriteToRamError;
                }

                // Line size is the smallest of 32, the bytes left in the current block and the
                // bytes left in the stream. At position 4080 with a block ending at 4096, this
                // gives 16.
                var currentReadSize = (int)Math.Min(Math.Min(tempSendBytes.Length, remainingBytes), firmwareBytesMemoryStream.Length - firmwareBytesMemoryStream.Position);

                firmwareBytesMemoryStream.Read(tempSendBytes, 0, currentReadSize);
                var trimmedBytes = tempSendBytes.SubArray(0, currentReadSize);
                var uuEncodedDataString = UuEncoding.FormatUuEncodingLine(trimmedBytes);

                // Each data line is the UuEncoding-formatted text of the chunk plus CRLF. No reply
                // is expected per line.
                sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes(uuEncodedDataString + IspNewLine));

                if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Sent {2} bytes. Total: {3}, LineCount: {4}, Bytes to write: {5}", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, trimmedBytes.Length, firmwareBytesMemoryStream.Position, ++totalLineCount, totalBytesShouldWrite - firmwareBytesMemoryStream.Position);
                // The checksum is summed over the raw chunk bytes of the current group only. It is
                // reset after each group's reply.
                checksum += UuEncoding.CalculateChecksum(trimmedBytes);

                // Progress is position divided by length, so it moves back when a resend rewinds
                // the stream.
                progressReporter?.Report((double)firmwareBytesMemoryStream.Position / firmwareBytesMemoryStream.Length);
                
                // A group closes after 20 lines (640 bytes), at the end of the image or at the end
                // of the block. A 4096-byte block therefore gives six groups of 640 bytes and a
                // last group of 8 lines ending at 4096.
                if (++lineCount == 20 || firmwareBytesMemoryStream.Length == firmwareBytesMemoryStream.Position || firmwareBytesMemoryStream.Position == totalBytesShouldWrite)
                {
                    lineCount = 0;

                    // State is set before the checksum is sent, so the receiver interprets the
                    // reply as a checksum verdict.
                    sensorModule.FWUpdateProcess.State = IspState.ChecksumResponse;
                    sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes(checksum + IspNewLine));

                    if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Sent checksum: {2}", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, checksum);

                    // Up to five further sends of the same checksum line follow, one second apart.
                    // If all six waits fail, Error is returned.
                    var isWaitSuccessful = await sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(1000, cancellationToken);
                    
                    var checksumRetries = 0;
                    while (!isWaitSuccessful)
                    {
                        if (++checksumRetries > 5)
                            return IspFirmwareUpdateResult.Error;
                        sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes(checksum + IspNewLine));
                        isWaitSuccessful = await sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(1000, cancellationToken);
                    }
                    
                    checksum = 0;

                    // The receiver sets this flag on RESEND and on any unexpected reply. The
                    // stream returns to the start of the unverified group, and the checksum has
                    // just been reset.
                    if (sensorModule.FWUpdateProcess.FirmwareResendSwitch)
                    {
                        firmwareBytesMemoryStream.Seek(lastVerifiedPosition, SeekOrigin.Begin);

                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Resending last data", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);

                        // The post-increment lets six consecutive resends pass. On the seventh,
                        // byte 27 is sent, the stream returns to the last flash-copied position
                        // and the flag is cleared, so the block's W command is issued again.
                        if (retries++ > 5)
                        {
                            IspAbort(sensorModule.FWUpdateProcess);

                            firmwareBytesMemoryStream.Seek(lastVerified4kPosition, SeekOrigin.Begin);
                            lastVerifiedPosition = lastVerified4kPosition;
                            retries = 0;
                            sensorModule.FWUpdateProcess.FirmwareResendSwitch = false;
                            if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Resetting to last 4k verified write", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        }
                    }
                    else
                    {
                        // An OK reply makes this position the new rollback point and clears the
                        // resend count.
                        lastVerifiedPosition = firmwareBytesMemoryStream.Position;
                        retries = 0;

                        if (firmwareBytesMemoryStream.Position == totalBytesShouldWrite)
                        {
                            // Unlock and the prepare-and-erase sequence run once per update, just
                            // before the first copy. Their failures return UnlockTimeout or
                            // EraseTimeout.
                            if (!isErased)
                            {
                                if (!(await IspUnlockAsync(sensorModule.FWUpdateProcess, 1000, 5)))
                                    return IspFirmwareUpdateResult.UnlockTimeout;

                                if (!(await IspEraseAsync(sensorModule.FWUpdateProcess, 1000, 5)))
                                    return IspFirmwareUpdateResult.EraseTimeout;

                                isErased = true;
                            }

                            if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Copy from RAM to Flash started on address: {2}", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, (totalBytesShouldWrite - writeToRamMaxBytes));
                            // Flash address is block end minus block size, which is the block's
                            // start: 0 for the first 4096-byte block and 4096 for the second.
                            if (await IspCopyRamToFlashAsync(sensorModule.FWUpdateProcess, (totalBytesShouldWrite - writeToRamMaxBytes), 1000, 5))
                            {
                                lastVerified4kPosition = firmwareBytesMemoryStream.Position;
                            }
                            else
                            {
                                return IspFirmwareUpdateResult.CopyRamToFlashError;
                            }

                            // The loop ends here once the last block has been copied.
                            if (firmwareBytesMemoryStream.Length == firmwareBytesMemoryStream.Position)
                                break;

                            // Counts completed blocks of exactly 4096 bytes. These set the base of
                            // the next block end.
                            if (remainingBytes == maxSize)
                                maxSizeWriteCounter++;

                            // Next block, for a 10000-byte image: at 4096 it spans 4096 to 8192.
                            // At 8192 the counter is 2, remainingBytes becomes min(4096, 1808) =
                            // 1808, the block end becomes 10000, and W announces 1808 bytes.
                            remainingBytes = (int)Math.Min((writeToRamMaxBytes - (firmwareBytesMemoryStream.Position % writeToRamMaxBytes)), (firmwareBytesMemoryStream.Length - firmwareBytesMemoryStream.Position));
                            totalBytesShouldWrite = (maxSize * maxSizeWriteCounter) + remainingBytes;
                            writeToRamMaxBytes = (int)Math.Min(Math.Min(writeToRamMaxBytes, firmwareBytesMemoryStream.Length - firmwareBytesMemoryStream.Position), totalBytesShouldWrite - firmwareBytesMemoryStream.Position);

                        }
                    }
                }
            }

            // A failed W here is only left unlogged, and the sequence below still runs.
            if (await IspWriteToRamAsync(sensorModule.FWUpdateProcess, 16, 1000, 5))
            {
                if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Write boot code to microcontroller OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
            }

            // The 16 hex-coded bytes go out as one formatted line and then their checksum. Fixed
            // 100 ms pauses are used instead of waiting for replies.
            var resetProgramBytes = "014A024BDA60C0460400FA0500ED00E0".ByteArrayFromHexString();
            sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes($"{UuEncoding.FormatUuEncodingLine(resetProgramBytes)}" + IspNewLine));
            await Task.Delay(100);
            sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes($"{UuEncoding.CalculateChecksum(resetProgramBytes)}" + IspNewLine));
            await Task.Delay(100);
            // Last command sent. No reply to it is awaited.
            sensorModule.FWUpdateProcess.SendBytesAction("G 268436224 T \r\n"u8.ToArray());

            // Completed ends the root-node reader loop after its current line.
            sensorModule.FWUpdateProcess.State = IspState.Completed;

            if(Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, "ISP ({0}): (State: {1}) Firmware updated successfully", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);

            await Task.Delay(200);

            return IspFirmwareUpdateResult.Ok;
        }

        /// <summary>
        /// Receiver for the text ISP exchange. It matches each trimmed line against the expected
        /// reply for the current State, and a line that does not match leaves State unchanged,
        /// except in ChecksumResponse. Handshake states send the next command themselves. Command
        /// states set AcceptingCommands and release the sender's semaphore.
        /// </summary>
        internal static void HandleLegacyIspData(this ISensorModule sensorModule, byte[] data)
        {
            // The time is stamped before the null check, so an empty read still counts as
            // activity.
            sensorModule.FWUpdateProcess.LastReceivedFirmwareResponse = DateTime.UtcNow;
            if (data == null)
            {
                return;
            }

            // TrimEnd with both characters removes any trailing mix of CR and LF, so "OK\r\n"
            // becomes "OK".
            var asciiString = Encoding.ASCII.GetString(data).TrimEnd(IspNewLine.ToCharArray());

            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Received data ASCII: {2}, Raw: {3}", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, asciiString, data.ToOutputString(true));

            switch (sensorModule.FWUpdateProcess.State)
            {
                case IspState.FirstSynchronized:
                    // The first "Synchronized" is answered by sending the same word back.
                    if (asciiString.Equals("Synchronized"))
                    {
                        sensorModule.FWUpdateProcess.State = IspState.SecondSynchronized;
                        sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes("Synchronized\r\n"));
                    }
                    break;
                case IspState.SecondSynchronized:
                    // With echo still on, the next expected line is that word coming back.
                    if (asciiString.Equals("Synchronized"))
                    {
                        sensorModule.FWUpdateProcess.State = IspState.SynchronizedOk;
                    }
                    break;
                case IspState.SynchronizedOk:
                    if (asciiString.Equals("OK"))
                    {
                        sensorModule.FWUpdateProcess.State = IspState.CpuClockSpeed;
                        // The clock speed is sent as decimal text. The next state expects the same
                        // ToString text echoed back.
                        sensorModule.FWUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes(sensorModule.Information.CpuClockSpeed + IspNewLine));
                    }
                    break;
                case IspState.CpuClockSpeed:
                    if (asciiString.Equals(sensorModule.Information.CpuClockSpeed.ToString()))
                    {
                        sensorModule.FWUpdateProcess.State = IspState.CpuClockSpeedOk;
                    }
                    break;
                case IspState.CpuClockSpeedOk:
                    if (asciiString.Equals("OK"))
                    {
                        sensorModule.FWUpdateProcess.State = IspState.DisableEcho;
                        // The echo-off command is expected twice: first as its own echo "A 0 ",
                        // then as the result "0".
                        sensorModule.FWUpdateProcess.SendBytesAction("A 0 \r\n"u8.ToArray());
                    }
                    break;
                case IspState.DisableEcho:
                    if (asciiString.Equals("A 0 "))
                    {
                        sensorModule.FWUpdateProcess.State = IspState.DisableEchoResponse;
                    }
                    break;
                case IspState.DisableEchoResponse:
                    if (asciiString.Equals("0"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Command echo turned off", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                        // The only release in the handshake, completing the auto baud wait.
                        sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();

                    }
                    break;
                case IspState.UnlockResponse:
                    if (asciiString.Equals("0"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Unlocked OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                        sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
                    }
                    break;
                case IspState.PrepareWriteFlashResponse:
                    if (asciiString.Equals("0"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Prepare for write OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                        sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
                    }
                    break;
                case IspState.EraseFlashResponse:
                    if (asciiString.Equals("0"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Erase sectors OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                        sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
                    }
                    break;
                case IspState.WriteToRamResponse:
                    if (asciiString.Equals("0"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Write to RAM OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                        sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
                    }
                    break;
                // Every line completes the checksum wait. The verdict travels in
                // FirmwareResendSwitch, and anything other than "OK" counts as a resend.
                case IspState.ChecksumResponse:
                    if (asciiString.Equals("OK"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Checksum OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.FirmwareResendSwitch = false;
                    }
                    else if (asciiString.Equals("RESEND"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Checksum RESEND", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.FirmwareResendSwitch = true;
                    }
                    else
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Error response: {2}. Defaults to resend", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, asciiString);
                        sensorModule.FWUpdateProcess.FirmwareResendSwitch = true;
                    }
                    sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                    sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
                    break;
                case IspState.CopyRamToFlashResponse:
                    if (asciiString.Equals("0"))
                    {
                        if(Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "ISP ({0}): (State: {1}) Copy RAM to Flash OK", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State);
                        sensorModule.FWUpdateProcess.State = IspState.AcceptingCommands;
                        sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
                    }
                    break;
                // AcceptingCommands and the remaining states ignore the line.
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the single byte 27 with no terminator and waits for no reply.
        /// </summary>
        private static void IspAbort(FirmwareUpdateProcess firmwareUpdateProcess)
        {
            firmwareUpdateProcess.SendBytesAction(new byte[] { 27 });
        }

        /// <summary>
        /// Each try sets UnlockResponse before sending the U line, then waits. The result is true
        /// on the first receiver release and false after maxNumberOfRetries timeouts. This wait
        /// takes no cancellation token.
        /// </summary>
        private static async Task<bool> IspUnlockAsync(FirmwareUpdateProcess firmwareUpdateProcess, int timeoutMilliseconds = 1000, int maxNumberOfRetries = 5)
        {
            var retries = 0;

            while (retries++ < maxNumberOfRetries)
            {
                firmwareUpdateProcess.State = IspState.UnlockResponse;
                firmwareUpdateProcess.SendBytesAction("U 23130 \r\n"u8.ToArray()); // Write Unlock Code: 0x5A5A
                if (await firmwareUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(timeoutMilliseconds)) return true;
            }

            return false;
        }

        /// <summary>
        /// Each try sends P and, only if that is confirmed, E over the same sector range. A miss at
        /// either step starts the next try from P.
        /// </summary>
        private static async Task<bool> IspEraseAsync(FirmwareUpdateProcess firmwareUpdateProcess, int timeoutMilliseconds = 1000, int maxNumberOfRetries = 5)
        {
            var retries = 0;
            while (retries++ < maxNumberOfRetries)
            {
                firmwareUpdateProcess.State = IspState.PrepareWriteFlashResponse;
                firmwareUpdateProcess.SendBytesAction("P 0 15 \r\n"u8.ToArray()); // Prepare for Write

                if (await firmwareUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(timeoutMilliseconds))
                {
                    firmwareUpdateProcess.State = IspState.EraseFlashResponse;
                    firmwareUpdateProcess.SendBytesAction("E 0 15 \r\n"u8.ToArray()); // Erase Flash

                    if (await firmwareUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(timeoutMilliseconds)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each try sends P and then C with flashAddress as decimal text. The C line always carries
        /// 4096 as the length, also for a shorter final block.
        /// </summary>
        private static async Task<bool> IspCopyRamToFlashAsync(FirmwareUpdateProcess firmwareUpdateProcess, int flashAddress, int timeoutMilliseconds = 1000, int maxNumberOfRetries = 5)
        {
            var retries = 0;
            while (retries++ < maxNumberOfRetries)
            {
                firmwareUpdateProcess.State = IspState.PrepareWriteFlashResponse;
                firmwareUpdateProcess.SendBytesAction("P 0 15 \r\n"u8.ToArray()); // Prepare for Write

                if (await firmwareUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(timeoutMilliseconds))
                {
                    firmwareUpdateProcess.State = IspState.CopyRamToFlashResponse;
                    firmwareUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes($"C {flashAddress} 268436224 4096 " + IspNewLine));

                    if (await firmwareUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(timeoutMilliseconds))
                        return true;
                }


            }

            return false;
        }

        /// <summary>
        /// Announces a RAM write of writeToRamMaxBytes bytes. The confirmation "0" comes before the
        /// caller sends the data lines.
        /// </summary>
        private static async Task<bool> IspWriteToRamAsync(FirmwareUpdateProcess firmwareUpdateProcess, int writeToRamMaxBytes, int timeoutMilliseconds = 1000, int maxNumberOfRetries = 5)
        {
            var retries = 0;
            while (retries++ < maxNumberOfRetries)
            {
                firmwareUpdateProcess.State = IspState.WriteToRamResponse;
                firmwareUpdateProcess.SendBytesAction(Encoding.ASCII.GetBytes($"W 268436224 {writeToRamMaxBytes} " + IspNewLine));

                if (await firmwareUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(timeoutMilliseconds)) return true;
            }

            return false;
        }

        /// <summary>
        /// IAP transfer. The firmware length is announced, the image is sent in packetSize chunks
        /// through the IapMode command with each one confirmed, and then a CRC-CCITT over the image
        /// is sent. A timeout while announcing the length or sending a packet gives IapTimeout, and
        /// a refused length gives LengthError.
        /// </summary>
        public static async Task<IapFirmwareUpdateResult> UpdateFirmwareIapAsync(this ISensorModule sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken, int packetSize = 1024)
        {
            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} with sensor module {1} ({2}), Packet size: {3}", nameof(UpdateFirmwareIapAsync), sensorModule.Name, sensorModule.NetworkAddress, packetSize);

            // The length is sent as a 4-byte uint in BitConverter order. Reply value 0 means
            // accepted.
            var setIapModeResult = await sensorModule.SendCommonRequestAsync<int>(CommonCommand.IapMode, BitConverter.GetBytes((uint)firmwareBytes.Length));

            if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Set IAP result: {0}, Timeout: {1}", setIapModeResult.Value, setIapModeResult.IsTimeout);

            if(setIapModeResult.IsTimeout)
                return IapFirmwareUpdateResult.IapTimeout;

            if (setIapModeResult.Value != 0)
                return IapFirmwareUpdateResult.LengthError;

            await Task.Delay(100);

            using var firmwareBytesMemoryStream = new MemoryStream(firmwareBytes);

            // Ceiling division: 2500 bytes with 1024-byte packets gives 3 packets.
            int numberOfDataPackets = (int)((firmwareBytesMemoryStream.Length + packetSize - 1) / packetSize);

            if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Split IAP firmware update into {0} packets", numberOfDataPackets);

            int i = 0;
            while (i < numberOfDataPackets)
            {
                // Every packet is packetSize long. The last one carries the remaining bytes
                // followed by zeros, for example 452 bytes and 572 zeros for a 2500-byte image.
                var sendBytes = new byte[packetSize];
                firmwareBytesMemoryStream.Read(sendBytes, 0, (int)Math.Min(packetSize, firmwareBytesMemoryStream.Length - firmwareBytesMemoryStream.Position));

                // The wait for the same bytes is started before the send, with a 10 ms pause
                // between them. It allows 5000 ms.
                Task<bool> iapResponseTask = sensorModule.WaitForSpecificBytesAsync(sendBytes, 5000, cancellationToken);
                await Task.Delay(10);
                sensorModule.SendCommonCommand(CommonCommand.IapMode, sendBytes);

                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Sent IAP bytes count: {0}, packet index: {1}", sendBytes.Length, i);

                bool iapResponseOk = await iapResponseTask;
                if (!iapResponseOk)
                {
                    if(Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, "Timeout when receiving IAP response");
                    return IapFirmwareUpdateResult.IapTimeout;
                }

                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Result of IAP wait response task: {0}", iapResponseOk);

                // Reports i/n before i is incremented, so the last packet reports (n-1)/n. 1 is
                // reported only after the CRC is accepted.
                progressReporter?.Report((double)i / numberOfDataPackets);

                // Checked after each confirmed packet, so an in-flight packet is always completed.
                cancellationToken.ThrowIfCancellationRequested();

                i++;
            }

            // The CRC starts at 0xFFFF and covers the original bytes only, not the zero fill of
            // the last packet.
            var crc = Crc16Ccitt.CalculateCrc16Ccitt(firmwareBytesMemoryStream.ToArray(), (ushort)0xFFFF);

            var setCrcResult = await sensorModule.SendCommonRequestAsync<int>(CommonCommand.IapMode, BitConverter.GetBytes(crc));

            if(setCrcResult.IsTimeout)
                return IapFirmwareUpdateResult.CrcTimeout;

            // A non-zero reply value means the module rejected the CRC.
            if(setCrcResult.Value != 0)
                return IapFirmwareUpdateResult.CrcError;

            progressReporter?.Report(1);
            return IapFirmwareUpdateResult.Ok;
        }

        /// <summary>
        /// Needs the module to also be an ISensorModuleType so the base module can be reached. It
        /// uses the module's own PacketSize.
        /// </summary>
        public static async Task<IapFirmwareUpdateResult> UpdateFirmwareAsync(this IFirmwareUpdateIap sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken)
        {
            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} IAP", nameof(UpdateFirmwareAsync));
            if (sensorModule is not ISensorModuleType sensorModuleType)
                return IapFirmwareUpdateResult.UnknownError;

            return await UpdateFirmwareIapAsync(sensorModuleType.BaseSensorModule, firmwareBytes, progressReporter, cancellationToken, sensorModule.PacketSize);
        }

        /// <summary>
        /// Framed command: 5A A4, the payload length as ushort, the CRC, then the payload. The
        /// payload is command, tag, 0, parameter count and each int in 4 bytes. FlashEraseRegion(0,
        /// 1024) gives a 12-byte payload and 18 bytes in total.
        /// </summary>
        private static byte[] CreateCommandPacket(byte command, params int[] parameters)
        {
            var commandTagLength = (byte)parameters.Length;
            // The tag byte is 1 only for WriteMemory and 0 for every other command.
            var commandTag = (byte)(command == (byte)IspCommandTags.WriteMemory ? 1 : 0);

            var commandBytes = parameters.SelectMany(BitConverter.GetBytes).ToArray();
            var packetData = new byte[] { command, commandTag, 0x00, commandTagLength }.Concat(commandBytes).ToArray();

            // The CRC is computed over header then payload but placed between them.
            var framingPacket = new byte[] { 0x5A, 0xA4 }.Concat(BitConverter.GetBytes((ushort)packetData.Length)).ToArray();
            var crc = BitConverter.GetBytes(GetCrc16Xmodem(framingPacket, packetData));

            return framingPacket.Concat(crc).Concat(packetData).ToArray();
        }

        /// <summary>
        /// Data frame: 5A A5, length, CRC over header and data, then the data. A 256-byte chunk
        /// gives 262 bytes.
        /// </summary>
        private static byte[] CreateDataPacket(byte[] data)
        {
            var framingPacket = new byte[] { 0x5A, 0xA5 }.Concat(BitConverter.GetBytes((ushort)data.Length)).ToArray();
            var crc = BitConverter.GetBytes(GetCrc16Xmodem(framingPacket, data));
            return framingPacket.Concat(crc).Concat(data).ToArray();
        }

        /// <summary>
        /// CRC-CCITT seeded with 0. The first result is used as the start value for the second
        /// array, so both arrays count as one sequence.
        /// </summary>
        private static ushort GetCrc16Xmodem(byte[] framingPacket, byte[] commandBytes)
        {
            var crc = Crc16Ccitt.CalculateCrc16Ccitt(framingPacket, 0);
            crc = Crc16Ccitt.CalculateCrc16Ccitt(commandBytes, crc);

            return crc;
        }

        /// <summary>
        /// Framed ISP transfer. The image is padded with 0xFF to a multiple of 256 and must not
        /// exceed 196 sectors of 512 bytes. Then come a device-info request, an erase and a write
        /// command for the whole range from address 0, and 256-byte data frames. Each exchange goes
        /// through SendIspAsync, and an empty reply ends with Error.
        /// </summary>
        private static async Task<IspFirmwareUpdateResult> UpdateFirmwareIsp55CommonAsync(this ISensorModule sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken)
        {
            if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} with sensor module {1} ({2})", nameof(UpdateFirmwareIsp55CommonAsync), sensorModule.Name, sensorModule.NetworkAddress);

            const int flashSectorSize = 512;
            const int maxFirmwarePayloadSize = 196 * flashSectorSize;
            const ushort dataPacketSize = 256;
            
            // For example, 1000 bytes leaves a remainder of 232, so 24 bytes of 0xFF are added to
            // reach 1024.
            int remainder = firmwareBytes.Length % dataPacketSize;
            if (remainder != 0)
            {
                int paddingNeeded = dataPacketSize - remainder;
                var firmwareListPadded = new List<byte>(firmwareBytes);
                firmwareListPadded.AddRange(Enumerable.Repeat((byte)0xff, paddingNeeded));
                firmwareBytes = firmwareListPadded.ToArray();
            }

            // The size check runs after padding, so it applies to the padded length.
            if (firmwareBytes.Length > maxFirmwarePayloadSize)
            {
                if(Log.CheckLogLevel(LogLevel.Error)) Log.Write(LogLevel.Error, $"Firmware size is too large");
                return IspFirmwareUpdateResult.Error;
            }
                
            var ispGetDeviceInfoPayload = new byte[] { 0x5A, 0xA6 };
            var response = await sensorModule.SendIspAsync(ispGetDeviceInfoPayload);

            // Only the device-info reply is checked for content: exactly 10 bytes beginning 5A A7.
            // Later replies only need to be non-empty.
            if (response.Length != 10 || response[0] != 0x5A || response[1] != 0xA7) 
            {
                sensorModule.FWUpdateProcess.State = IspState.Error;
                return IspFirmwareUpdateResult.Error;
            }

            // Each of the three commands adds 0.00333 to progress. The data frames share what is
            // left: for 1024 bytes the reports are 0.00999, about 0.2575, 0.505 and 0.752.
            int prog = 1;
            const double smallProgressStep = 0.00333;
            progressReporter?.Report((prog++) * smallProgressStep);

            var ispStartAddress = 0;

            var command = (byte)IspCommandTags.FlashEraseRegion;
            var commandPacket = CreateCommandPacket(command, ispStartAddress, firmwareBytes.Length);

            response = await sensorModule.SendIspAsync(commandPacket);

            if (response.Length == 0)
                return IspFirmwareUpdateResult.Error;

            progressReporter?.Report((prog++) * smallProgressStep);

            command = (byte)IspCommandTags.WriteMemory;
            commandPacket = CreateCommandPacket(command, ispStartAddress, firmwareBytes.Length);

            response = await sensorModule.SendIspAsync(commandPacket);

            if (response.Length == 0)
                return IspFirmwareUpdateResult.Error;

            progressReporter?.Report((prog++) * smallProgressStep);

            int n = firmwareBytes.Length / dataPacketSize;
            double partialProgress = (prog - 1) * smallProgressStep;
            double dataProgress = (1.0 - partialProgress) / n;

            // Because the length is a multiple of 256, every slice ends within the array.
            for (int i = 0; i < firmwareBytes.Length;)
            {
                int end = i + dataPacketSize;
                byte[] data = firmwareBytes[i..end];
                response = await sensorModule.SendIspAsync(CreateDataPacket(data));

                if (response.Length == 0)
                    return IspFirmwareUpdateResult.Error;

                progressReporter?.Report(partialProgress + ((i / dataPacketSize) * dataProgress));
                i += dataPacketSize;
            }

            return IspFirmwareUpdateResult.Ok;
        }

        /// <summary>
        /// Switches a non-root module into ISP mode through its parent, with protocol 2 unless the
        /// module states its own. It returns silently on every failure and leaves IsIspModeEnabled
        /// false, which SendIspAsync then checks.
        /// </summary>
        private static async Task EnableIspModeAsync(this ISensorModule sensorModule, Action<byte[]> sendBytesAction = null)
        {
            // When the flag is already set, the existing FWUpdateProcess and sender are kept.
            if (sensorModule.IsIspModeEnabled)
                return;

            if (Log.CheckLogLevel(LogLevel.Trace)) 
                Log.Write(LogLevel.Trace, "Enable ISP mode for sensor module {0} ({1})", sensorModule.Name, sensorModule.NetworkAddress);

            byte isp_protocol = 2;

            if (sensorModule.SpecificSensorModule is IFirmwareUpdateIsp firmwareUpdater)
                isp_protocol = firmwareUpdater.IspProtocol;

            // Root nodes, modules without an ISensorModuleType, and nodes without a parent are not
            // switched.
            if (sensorModule.SpecificSensorModule is not ISensorModuleType sensorModuleType || sensorModuleType.BaseSensorModule.IsRootNode)
                return;

            var parentNode = sensorModuleType.BaseSensorModule.BrameNiaClient.GetSensorModuleParentFromAddress(sensorModuleType.BaseSensorModule.NetworkAddress);

            if (parentNode is null)
                return;

            var setIspModeResult = await parentNode.SetPeripheralIspModeAsync(sensorModule.NetworkAddress, true, isp_protocol);

            if (setIspModeResult.IsTimeout || setIspModeResult.Value != 0)
                return;

            sensorModule.IsIspModeEnabled = true;

            sendBytesAction ??= bytesToSend =>
            {
                if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "ISP ({0}): Sending {1}", sensorModule.NetworkAddress, bytesToSend.ToOutputString(true));
                sensorModule.SendRawBytes(bytesToSend);
            };

            // A new process is created only when the mode is switched on here.
            sensorModule.FWUpdateProcess = new FirmwareUpdateProcess
            {
                SendBytesAction = sendBytesAction
            };
        }

        /// <summary>
        /// One framed ISP request and response. It marks State, sends the bytes and waits up to 4 s
        /// for HandleIsp55Data. If that receiver flagged ResendLast, the same bytes are sent once
        /// more and waited for again. It returns ReceivedBytes, or an empty array on timeout or
        /// when ISP mode cannot be enabled.
        /// </summary>
        public static async Task<byte[]> SendIspAsync(this ISensorModule sensorModule, byte[] inputBytes, Action<byte[]> sendBytesAction = null)
        {
            // A module already switched on by the peripheral update keeps that update's process
            // and sender.
            await sensorModule.EnableIspModeAsync(sendBytesAction);

            if (!sensorModule.IsIspModeEnabled)
                return [];
                
            // FirstSynchronized serves here only as a value distinct from ResendLast, which
            // HandleIsp55Data may set.
            sensorModule.FWUpdateProcess.State = IspState.FirstSynchronized;
            sensorModule.FWUpdateProcess.SendBytesAction(inputBytes);

            if (await sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(4000))
            {
                if (sensorModule.FWUpdateProcess.State == IspState.ResendLast)
                {
                    sensorModule.FWUpdateProcess.State = IspState.FirstSynchronized;
                    sensorModule.FWUpdateProcess.SendBytesAction(inputBytes); 
                    if (!await sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.WaitAsync(4000))
                        return [];
                    return sensorModule.FWUpdateProcess.ReceivedBytes;
                }
                
                return sensorModule.FWUpdateProcess.ReceivedBytes;
            }

            return [];
        }

        /// <summary>
        /// Receiver for framed ISP replies. It sorts a frame by its first two bytes, stores the
        /// payload in ReceivedBytes and answers debug reports and data with 5A A1. It releases the
        /// semaphore once for every non-null frame.
        /// </summary>
        internal static void HandleIsp55Data(this ISensorModule sensorModule, byte[] data)
        {
            sensorModule.FWUpdateProcess.LastReceivedFirmwareResponse = DateTime.UtcNow;

            if (data == null)
            {
                return;
            }

            if(Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "ISP ({0}): Received: {2}", sensorModule.NetworkAddress, sensorModule.FWUpdateProcess.State, data.ToOutputString(true));

            const byte synchronizationDataByte = 0x5A;
            const byte resendLastByte = 0xA2;
            const byte frameAReceivedByte = 0xA1;
            const byte debugReportAckByte = 0xA4;
            const byte dataAckByte = 0xA5;

            //Resend last frame
            if (data.Length == 2 && data[0] == synchronizationDataByte && data[1] == resendLastByte)
            {
                sensorModule.FWUpdateProcess.State = IspState.ResendLast;
            }
            //Acknowledge data
            else if ((data[0] == synchronizationDataByte && data[1] == frameAReceivedByte) && data.Length > 4)
            {
                sensorModule.FWUpdateProcess.ReceivedBytes = data[2..];
                //Acknowledge debug report and data
                if (data[2] == synchronizationDataByte && (data[3] == debugReportAckByte || data[3] == dataAckByte))
                {
                    sensorModule.FWUpdateProcess.SendBytesAction([synchronizationDataByte, frameAReceivedByte]);
                }
            }
            //Acknowledge debug report and data received in separate frames
            else if (((data[0] == synchronizationDataByte && data[1] == debugReportAckByte) || (data[0] == synchronizationDataByte && data[1] == dataAckByte)))
            {
                sensorModule.FWUpdateProcess.ReceivedBytes = data;
                sensorModule.FWUpdateProcess.SendBytesAction([synchronizationDataByte, frameAReceivedByte]);
            }
            else
            {
                sensorModule.FWUpdateProcess.ReceivedBytes = data;
            }

            // Released for every frame, including resend requests, so SendIspAsync wakes on the
            // first frame of any kind.
            sensorModule.FWUpdateProcess.WaitForResponseSemaphoreSlim.Release();
        }
        /// <summary>
        /// ISP entry point. A root node takes the root route. Any other node looks up its parent
        /// and takes the peripheral route with the default sender, and NodeNotFound is returned
        /// when there is no parent. Modules that are not ISensorModuleType get UnknownError.
        /// </summary>
        public static async Task<IspFirmwareUpdateResult> UpdateFirmwareAsync(this IFirmwareUpdateIsp sensorModule, byte[] firmwareBytes, IProgress<double> progressReporter, CancellationToken cancellationToken)
        {
            if (sensorModule is ISensorModuleType sensorModuleType)
            {
                if (Log.CheckLogLevel(LogLevel.Trace)) Log.Write(LogLevel.Trace, "Start {0} with sensor module {1} ({2})", nameof(UpdateFirmwareAsync), sensorModuleType.BaseSensorModule.Name, sensorModuleType.BaseSensorModule.NetworkAddress);

                if(sensorModuleType.BaseSensorModule.IsRootNode)
                    return await sensorModuleType.BaseSensorModule.UpdateFirmwareIspRootNodeAsync(firmwareBytes, progressReporter, cancellationToken);

                var parentNode = sensorModuleType.BaseSensorModule.BrameNiaClient.GetSensorModuleParentFromAddress(sensorModuleType.BaseSensorModule.NetworkAddress);
                 
                return parentNode is null ? IspFirmwareUpdateResult.NodeNotFound : await parentNode.UpdateFirmwareIspPeripheralNodeAsync(sensorModuleType.BaseSensorModule, firmwareBytes, progressReporter, cancellationToken);
            }

            return IspFirmwareUpdateResult.UnknownError;
        }        

        /// <summary>
        /// Command codes placed in the first payload byte by CreateCommandPacket. Only
        /// FlashEraseRegion and WriteMemory are sent by the methods here.
        /// </summary>
        private enum IspCommandTags : byte
        {
            FlashEraseAll = 0x01,
            FlashEraseRegion = 0x02,
            ReadMemory = 0x03,
            WriteMemory = 0x04,
            FillMemory = 0x05,
            Reserved = 0x06,
            GetProperty = 0x07,
            ReceiveSbFile = 0x08,
            Execute = 0x09,
            Call = 0x0a,
            Reset = 0x0b,
            SetProperty = 0x0c,
            ConfigureMemory = 0x11,
            KeyProvision = 0x15
        }
    }
}
