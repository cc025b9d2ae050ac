/*
 * Application exception that carries an Origin value, which GetObjectData and the serialization
 * constructor write and read so the value survives serialization.
 */
using System;
using System.Runtime.Serialization;

namespace QUANELIX.SharedRes.Exceptions
{
    [Serializable]
    public class QuanelixException : Exception
    {
        public enum OriginOpt
        {
            LorroRo = 1,
        }

        public QuanelixException(string message)
            : base(message)
        {
        }

        public QuanelixException(string message, Exception exception)
            : base(message, exception)
        {
        }

        protected QuanelixException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
            // Reads the "Origin" entry written by GetObjectData; serialized data without that
            // entry makes GetValue throw.
            this.Origin = (OriginOpt)serializationInfo.GetValue("Origin", typeof(OriginOpt));
        }

        public QuanelixException()
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Origin", this.Origin, typeof(OriginOpt));
        }

        /// <summary>
        /// Defaults to 0 unless set, and 0 is not a named member of OriginOpt.
        /// </summary>
        public OriginOpt Origin { get; set; }
    }
}
