/*
 * Carries the fields of an edit to a mark: its string ID, a Comment and an optional IsTimeOfficial
 * flag. ToString turns them into a one-line text.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest.Mark
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "EditMarkRequest")]
    public class EditMarkRequestDTO : DTOBase
    {
        public EditMarkRequestDTO()
        {
        }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public bool? IsTimeOfficial { get; set; }

        /// <summary>
        /// Null and empty strings both print as NULL. For example, ID "a1", IsTimeOfficial unset
        /// and Comment "" give "ID: a1 - IsTimeOfficial: NULL - Comment: NULL". A set flag prints
        /// as True or False.
        /// </summary>
        public override string ToString()
        {
            string asString = string.Format("ID: {0} - IsTimeOfficial: {1} - Comment: {2}", !string.IsNullOrEmpty(this.ID) ? this.ID : "NULL", this.IsTimeOfficial.HasValue ? this.IsTimeOfficial.Value.ToString() : "NULL", !string.IsNullOrEmpty(this.Comment) ? this.Comment : "NULL");

            return asString;
        }

    }
}
