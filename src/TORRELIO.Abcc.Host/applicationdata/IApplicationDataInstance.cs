/*
 * Contract for an application data instance. It reports its data type and element count, and gets,
 * sets or validates its value as bytes in a caller-chosen byte order.
 */
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.local;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.applicationdata
{
    public interface IApplicationDataInstance : ILocalInstance
    {
        DataType DataType { get; }
        byte NumberOfElements { get; }
        ErrorCode GetValues(IList<byte> output, bool toBigEndian);
        void SetValues(IReadOnlyList<byte> input, bool isBigEndian);
        ErrorCode ValidateValue(IReadOnlyList<byte> input, bool isBigEndian);
    }
}
