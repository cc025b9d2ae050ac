/*
 * Defines exceptions that carry an Origin tag. The base class writes Origin into the serialization
 * data under the key "Origin", and its serialization constructor reads it back from that key, so
 * the tag survives a serialize round trip. The derived class sets the tag in its message
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace QUANELIX.SharedRes.Exceptions
{
    [Serializable]
    public abstract class FentelioExceptionBase : Exception
    {
        public FentelioExceptionBase(string message) : base(message)
        {
        }

        public FentelioExceptionBase(string message, Exception exception) : base(message, exception)
        {
        }

        protected FentelioExceptionBase(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
            // This read must use the same "Origin" key and type that GetObjectData writes, or
            // deserialization fails.
            Origin = (OriginOpt) serializationInfo.GetValue("Origin", typeof(OriginOpt));
        }

        public FentelioExceptionBase()
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Origin", Origin, typeof(OriginOpt));
        }

        public OriginOpt Origin { get; set; }

        public enum OriginOpt
        {
            DorvaVik = 1
        }
    }

    [Serializable]
    public class DorvaVikException : FentelioExceptionBase
    {
        public DorvaVikException(string message) : base(message)
        {
            // The tag is set here because the base constructors leave it unset.
            Origin = OriginOpt.DorvaVik;
        }

        public DorvaVikException(string message, Exception exception) : base(message, exception)
        {
            Origin = OriginOpt.DorvaVik;
        }

        /// <summary>
        /// Origin is not assigned here because the base serialization constructor restores it.
        /// </summary>
        protected DorvaVikException(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// This constructor leaves Origin at its default of 0, which no OriginOpt member names.
        /// </summary>
        public DorvaVikException()
        {
        }
    }
}
