/*
 * Keeps document attributes as a string-to-string dictionary marked serializable, with every
 * serialization step handed straight to Dictionary's own implementation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MELVILIA.Document
{
    /// <summary>
    /// Атрибуты документа
    /// </summary>
    [Serializable()]
    public class DocAttributes : Dictionary<string, string>, ISerializable, IDeserializationCallback
    {
        public DocAttributes()
        {
        }

        /// <summary>
        /// Runtime serialization calls this constructor to rebuild the dictionary from
        /// SerializationInfo.
        /// </summary>
        public DocAttributes(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
        }
    }

}
