/*
 * Exception for media transfer failures that carries a MediaTransferErrorCode beside the usual
 * message and inner exception. GetObjectData stores the code under the key "ErrorCode" after the
 * base data, and the protected serialization constructor reads it back under that same key. A
 * serialized and restored exception therefore keeps its code, and renaming the key on one side
 * alone breaks that round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Olymp.Sdk;

namespace Ellemex.DeviceManagerLibrary
{
    [Serializable]
    public class MediaTransferException : InternalException
    {
        public MediaTransferException()
        {
        }

        public MediaTransferException(string message) : base(message)
        {
        }

        public MediaTransferException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected MediaTransferException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ErrorCode = (MediaTransferErrorCode)info.GetValue("ErrorCode", typeof(MediaTransferErrorCode));
        }

        public MediaTransferErrorCode ErrorCode { get; set; }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
