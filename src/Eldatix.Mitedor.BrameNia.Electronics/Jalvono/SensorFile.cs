/*
 * Collects a sensor file's bytes in FileContent, reports progress as received bytes over FileSize,
 * and recomputes a CRC-16 over the current content on each read of Crc.
 */
using Eldatix.Mitedor.Common.DataIntegrity.Crc;
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

public class SensorFile
{
    public string FileName { get; set; }

    public int FileSize { get; set; }

    public ushort Crc { get => Crc16Ccitt.CalculateCrc16Ccitt(FileContent.ToArray(), 0xffff); }

    public IProgress<double> Progress { get; set; }

    public void ReportProgress()
    {
        // For example, 512 of 2048 bytes reports 0.25.
        Progress?.Report(1.0 * FileContent.Count / FileSize);
    }

    public List<byte> FileContent { get; private set; } = [];
}
