/*
 * Maps a numeric role ID to a role name. The MongoDB ObjectId key is stored but left out of JSON.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Text.Json.Serialization;

namespace Models
{
    public class Role
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public int RoleId { get; set; }
        public string Rolename { get; set; }
    }

}
