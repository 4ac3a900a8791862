using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TORRELIO.Abcc.Host.message
{
    [Serializable]
    public class ErrorResponseException : Exception
    {
        private const Int32 CurrentVersion = 1;

        private const String VersionKey = "Version";
        private const String ErrorCodeKey = "ErrorCode";
        private const String ExtendedObjectSpecificErrorInfoKey = "ExtendedObjectSpecificErrorInfo";

        public Byte ErrorCode { get; private set; }

        private readonly IEnumerable<Byte> extendedObjectSpecificErrorInfo;

        public IEnumerable<Byte> ExtendedObjectSpecificErrorInfo
        {
            get { return this.extendedObjectSpecificErrorInfo; }
        }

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

            base.GetObjectData(info, context);
            info.AddValue(VersionKey, CurrentVersion);
            info.AddValue(ErrorCodeKey, this.ErrorCode);
            info.AddValue(ExtendedObjectSpecificErrorInfoKey, this.ExtendedObjectSpecificErrorInfo.ToArray());
        }
    }
}
