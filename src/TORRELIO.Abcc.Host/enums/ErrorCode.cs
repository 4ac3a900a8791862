/*
 * Closed set of error codes reported by ABCC, each pairing a numeric id with a readable message,
 * with the private constructor limiting instances to the sixteen static fields. An id read from a
 * response is mapped back either with GetById, which throws for an unknown id, or with TryGetById,
 * which returns null instead; both scan Values in declaration order. The implicit conversions to
 * byte, int and string expose the id and the message, and each throws ArgumentNullException when
 * handed null.
 */
using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.enums
{
    /// <summary>
    /// The error code from ABCC.
    /// </summary>
    public class ErrorCode
    {
        /// <summary>
        /// Held as an int, although every listed value fits in a byte.
        /// </summary>
        private readonly int id;
        private readonly string error;

        private ErrorCode(int id, string error)
        {
            this.error = error;
            this.id = id;
        }

        /// <summary>
        /// Ids run from 0x02 through 0x10, plus 0xFF; 0x00 and 0x01 have no entry.
        /// </summary>
        public static readonly ErrorCode InvalidMessageFormat = new ErrorCode(0x02, "Invalid message format");
        public static readonly ErrorCode UnsupportedObject = new ErrorCode(0x03, "Unsupported object");
        public static readonly ErrorCode UnsupportedInstance = new ErrorCode(0x04, "Unsupported instance");
        public static readonly ErrorCode UnsupportedCommand = new ErrorCode(0x05, "Unsupported command");
        public static readonly ErrorCode InvalidCmdExt0 = new ErrorCode(0x06, "Invalid CmdExt[0]");
        public static readonly ErrorCode InvalidCmdExt1 = new ErrorCode(0x07, "Invalid CmdExt[1]");
        public static readonly ErrorCode AttributeNotSettable = new ErrorCode(0x08, "Attribute not Set-able");
        public static readonly ErrorCode AttributeNotGettable = new ErrorCode(0x09, "Attribute not Get-able");
        public static readonly ErrorCode TooMuchData = new ErrorCode(0x0A, "Too Much Data");
        public static readonly ErrorCode NotEnoughData = new ErrorCode(0x0B, "Not Enough Data");
        public static readonly ErrorCode OutOfRange = new ErrorCode(0x0C, "Out of range");
        public static readonly ErrorCode InvalidState = new ErrorCode(0x0D, "Invalid state");
        public static readonly ErrorCode OutOfResources = new ErrorCode(0x0E, "Out of resources");
        public static readonly ErrorCode SegmentationFailure = new ErrorCode(0x0F, "Segmentation failure");
        public static readonly ErrorCode SegmentationBufferOverflow = new ErrorCode(0x10, "Segmentation buffer overflow");
        /// <summary>
        /// 0xFF is the largest value a byte can hold, so the byte conversion returns 255 unchanged.
        /// </summary>
        public static readonly ErrorCode ObjectSpecificError = new ErrorCode(0xFF, "Object Specific Error");

        public static implicit operator byte(ErrorCode code)
        {
            if (code == null) throw new ArgumentNullException("code");
            return (byte)code.id;
        }

        public static implicit operator int(ErrorCode code)
        {
            if (code == null) throw new ArgumentNullException("code");
            return code.id;
        }

        /// <summary>
        /// Returns the message text, e.g. "Out of range" for id 0x0C.
        /// </summary>
        public static implicit operator string(ErrorCode code)
        {
            if (code == null) throw new ArgumentNullException("code");
            return code.error;
        }

        /// <summary>
        /// Meant for ids expected to be valid: GetById(0x01) throws ArgumentException because no
        /// entry carries that id.
        /// </summary>
        public static ErrorCode GetById(int id)
        {
            foreach (var value in Values)
            {
                if (value.id == id) return value;
            }

            throw new ArgumentException(string.Format("Could not find an error code with id {0:d}.", id));
        }

        /// <summary>
        /// Same scan as GetById but returns null on a miss, so a caller must check the result
        /// before any implicit conversion, since each conversion throws ArgumentNullException on
        /// null.
        /// </summary>
        public static ErrorCode TryGetById(int id)
        {
            foreach (var value in Values)
            {
                if (value.id == id) return value;
            }

            return null;
        }

        /// <summary>
        /// Order only affects how the scan proceeds; ids are unique, so any order gives the same
        /// lookup result.
        /// </summary>
        public static IEnumerable<ErrorCode> Values
        {
            get
            {
                yield return InvalidMessageFormat;
                yield return UnsupportedObject;
                yield return UnsupportedInstance;
                yield return UnsupportedCommand;
                yield return InvalidCmdExt0;
                yield return InvalidCmdExt1;
                yield return AttributeNotSettable;
                yield return AttributeNotGettable;
                yield return TooMuchData;
                yield return NotEnoughData;
                yield return OutOfRange;
                yield return InvalidState;
                yield return OutOfResources;
                yield return SegmentationFailure;
                yield return SegmentationBufferOverflow;
                yield return ObjectSpecificError;
            }
        }
    }
}
