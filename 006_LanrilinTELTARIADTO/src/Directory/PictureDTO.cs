/*
 * Carries one picture for serialization. The raw image bytes sit in PictureData and the file
 * extension in FileExtension. ObjectID and PictureObjectType tie the picture to another object,
 * PictureType classifies it, and LastUpdate records when it last changed.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Picture")]
    public class PictureDTO : DTOBase
    {
        public PictureDTO()
        {
        }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public int ObjectID { get; set; }

        [DataMember]
        public PictureObjectType PictureObjectType { get; set; }

        [DataMember]
        public PictureType PictureType { get; set; }

        [DataMember]
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// The whole image is sent inline as a byte array, so the message grows with the size of
        /// the image.
        /// </summary>
        [DataMember]
        public byte[] PictureData { get; set; }

        [DataMember]
        public string FileExtension { get; set; }
    }
}
