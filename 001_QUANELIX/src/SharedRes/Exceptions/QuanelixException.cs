/*
 * Exception type that carries an Origin value through serialization: GetObjectData writes it under
 * the key "Origin", and the protected constructor reads it back, so both must keep the same key
 * and enum type.
 */
using System;
using System.Runtime.Serialization;

namespace QUANELIX.SharedRes.Exceptions
{
    [Serializable()]
    public class QuanelixException : Exception
    {
        #region Constructors
        public QuanelixException(string message) : base(message)
        {
        }

        public QuanelixException(string message, Exception exception) : base(message, exception)
        {
        }

        protected QuanelixException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
            // GetValue throws SerializationException if the stream has no "Origin" entry.
            Origin = (OriginOpt)serializationInfo.GetValue("Origin", typeof(OriginOpt));
        }

        public QuanelixException()
        {
        }
        #endregion

        public enum OriginOpt
        {
            LorroRo = 1
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Origin", Origin, typeof(OriginOpt));
        }

        /// <summary>
        /// None of the constructors set this, so it stays 0 until assigned, and 0 is not a named
        /// OriginOpt member.
        /// </summary>
        public OriginOpt Origin { get; set; }
    }
}
