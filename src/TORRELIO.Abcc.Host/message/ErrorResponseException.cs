/*
 * Carries an error answer from the ABCC as an exception, holding the error code byte and any extra
 * object-specific bytes, with a message that shows the code in hex. The type can be serialized:
 * GetObjectData writes keyed values, and the protected constructor reads the error code and the
 * extra bytes back from the same keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TORRELIO.Abcc.Host.message
{
    [Serializable]
    public class ErrorResponseException : Exception
    {
        /// <summary>
        /// Written under VersionKey on every serialization; the deserializing constructor does not
        /// read it back.
        /// </summary>
        private const Int32 CurrentVersion = 1;

        private const String VersionKey = "Version";
        private const String ErrorCodeKey = "ErrorCode";
        private const String ExtendedObjectSpecificErrorInfoKey = "ExtendedObjectSpecificErrorInfo";

        public Byte ErrorCode { get; private set; }

        /// <summary>
        /// Never null after the public constructor, which substitutes an empty sequence when null
        /// is passed.
        /// </summary>
        private readonly IEnumerable<Byte> extendedObjectSpecificErrorInfo;

        public IEnumerable<Byte> ExtendedObjectSpecificErrorInfo
        {
            get { return this.extendedObjectSpecificErrorInfo; }
        }

        /// <summary>
        /// Initializes a new instance for an error response of the ABCC.
        /// </summary>
        /// <param name="errorCode">The error code, the first data byte of the error response.</param>
        /// <param name="extendedObjectSpecificErrorInfo">The further data bytes of an object specific error, or <c>null</c>.</param>
        public ErrorResponseException(Byte errorCode, IEnumerable<Byte> extendedObjectSpecificErrorInfo)
            : base(String.Format("The ABCC answered with error 0x{0:X2} ({1}).", errorCode, enums.ErrorCode.TryGetById(errorCode) is { } code ? (String)code : "unknown error"))
        {
            this.ErrorCode = errorCode;
            this.extendedObjectSpecificErrorInfo = extendedObjectSpecificErrorInfo ?? Enumerable.Empty<Byte>();
        }

        /// <summary>
        /// Counterpart of GetObjectData: it restores the base Exception state, then the error code
        /// and the extra bytes, which are stored as a Byte[] under their keys.
        /// </summary>
        protected ErrorResponseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            this.ErrorCode = info.GetByte(ErrorCodeKey);
            this.extendedObjectSpecificErrorInfo =
                (IEnumerable<Byte>)info.GetValue(ExtendedObjectSpecificErrorInfoKey, typeof(Byte[]));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Base data is stored first, so the Exception fields sit alongside the keys added
            // below.
            base.GetObjectData(info, context);
            info.AddValue(VersionKey, CurrentVersion);
            info.AddValue(ErrorCodeKey, this.ErrorCode);
            // Converted to an array so whatever sequence was passed in is saved as a concrete
            // Byte[], the type the deserializing constructor asks for.
            info.AddValue(ExtendedObjectSpecificErrorInfoKey, this.ExtendedObjectSpecificErrorInfo.ToArray());
        }
    }
}
