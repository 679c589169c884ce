/*
 * One queued message: a type string used for routing, an optional graphic, an optional cloneable
 * payload, and the id of the requestor it is reserved for, if any.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lanrilin.Magma.Playout.Core.Messaging
{
    [DataContract(IsReference = true)]
    public class MessageItem : ICloneable
    {
        [DataMember]
        public ICloneable Data { get; set; }

        [DataMember]
        public String NamedRequestorId { get; set; }

        [DataMember]
        public string MessageType { get; set; }

        [DataMember]
        public Graphic Graphic { get; set; }

        /// <summary>
        /// Graphic and Data are copied through their own Clone; a clone of a different type becomes
        /// null through the as cast.
        /// </summary>
        public object Clone()
        {
            return new MessageItem()
            {
                Graphic = Graphic != null ? Graphic.Clone() as Graphic : null,
                MessageType = MessageType,
                NamedRequestorId = NamedRequestorId,
                Data = Data != null ? Data.Clone() as ICloneable : null
            };
        }
    }

}
