/*
 * Describes a group by string GroupId, name, active flag and region IDs. The MongoDB ObjectId key
 * is stored but left out of JSON.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Models
{
    public class Group
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string GroupId { get; set; }
        public string Groupname { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so regions can be added without a null check.
        /// </summary>
        public List<string> RegionID { get; set; } = new List<string>();
    }
}
