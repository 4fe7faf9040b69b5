/*
 * Describes an outgoing message as stored in MongoDB, with device, position, boat and status
 * fields, and a response type that pairs inserted outgoing messages with forward messages. Neither
 * class has logic; the MongoDB driver maps properties to BSON fields by name.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Models
{
    public class OutgoingmessageData
    {
        /// <summary>
        /// Kept in MongoDB as an ObjectId but exposed as a string, so a value set here must be a
        /// valid ObjectId string or null.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public string ProjectName { get; set; }
        public string ForwardMessageID { get; set; }
        public string DeviceSerialNo { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Nullable, so unset times are stored as null; SystemTime and UpdatedOn are plain strings
        /// instead.
        /// </summary>
        public DateTime? ReceivedTime { get; set; }        
        public DateTime? SendTime { get; set; }
        public string SystemTime { get; set; }
        public string GeneratedDeviceTime { get; set; }
        public string MessagePayload { get; set; }
        public string MessageType { get; set; }
        public string UpdateBy { get; set; }
        public string UpdatedOn { get; set; }
        public string SIN { get; set; }
        public string MIN { get; set; }
        public string PIN { get; set; }
        public string MessageStatus { get; set; }
        public string ForwardMessageError { get; set; }
        public string ForwardMessageIdentifier { get; set; }
        /// <summary>
        /// Whole numbers only; no fractional part is kept.
        /// </summary>
        public long Latitude { get; set; }
        public long Longitude { get; set; }
        public string CustomMessage { get; set; }
        public string Boatname { get; set; }
        public string BoatID { get; set; }
        public string Ownername { get; set; }
        public string OwnerContact { get; set; }
        public string BoatStatus { get; set; }
        public string CellularStatus { get; set; }
        public string SatelliteStatus { get; set; }      
        public string Code { get; set; }
        public string AlertMessage { get; set; }     
        public bool IsActive { get; set; }
        public string DeletedUserID { get; set; }        
        
    }

    public class InsertMessageResponse
    {
        /// <summary>
        /// Neither list is initialised, so each stays null until set.
        /// </summary>
        public List<ForwardMessageData> ForwardMessages { get; set; }

        public List<OutgoingmessageData> OutgoingMessages { get; set; }

    }

}
