/*
 * Stores sender settings for outgoing mail: server domain, port, sender account, display name and
 * an SSL flag.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Models
{
    public class EmailConfiguration
    {
        /// <summary>
        /// The Id is a string in code but is stored as a BSON ObjectId, so any value set here must
        /// parse as an ObjectId.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public int EmailConfigId { get; set; }
        public string DomainName { get; set; }
        public int PortNumber { get; set; }
        public string SenderId { get; set; }
        public string SenderUserName { get; set; }
        public string SenderPassword { get; set; }
        public string DisplayName { get; set; }
        public bool SSL { get; set; }
        public string IMPandEXP { get; set; }
    }
}
