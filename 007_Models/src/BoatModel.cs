/*
 * Defines the boat-related shapes stored in MongoDB and sent through the API. Each stored type
 * keeps its ObjectId under _id and hides it from JSON, so a string id such as BoatID, FleetID or
 * PortId is what the services use as a key. BoatModel is the stored boat; BoatWithOwnerDto is a
 * flat read shape that adds owner, crew, GPS, status and fleet fields. The remaining types record
 * region moves, fleet and group placement, saved timeline layouts and the country, state and port
 * lookup chain.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Text.Json.Serialization;

namespace Models
{
    public class BoatModel
    {
        /// <summary>
        /// The MongoDB _id; JsonIgnore keeps it out of API payloads, so clients identify a boat by
        /// BoatID.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        /// <summary>
        /// The key that DeviceService and WeatherService look boats up by; it is also matched
        /// against a user's comma-separated BoatID list.
        /// </summary>
        public string BoatID { get; set; }
        public string BoatName { get; set; }
        public string RegistrationNo { get; set; }
        public string PermitID { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Holds the PortId of the boat's region.
        /// </summary>
        public string Region { get; set; }
        /// <summary>
        /// The device's MAC address.
        /// </summary>
        public string DeviceID { get; set; }
        /// <summary>
        /// Links the boat to queued, logged and received device messages, which are all filtered by
        /// this value.
        /// </summary>
        public string DeviceSerialNo { get; set; }
        public string PurchaseDate { get; set; }
        /// <summary>
        /// Matched against UserModels.UserId to fill owner name and contact on queued messages.
        /// </summary>
        public string OwnerId { get; set; }
        public string BoatImage { get; set; }
        public string SubscriptionStatus { get; set; }
        /// <summary>
        /// The lookups in DeviceService and WeatherService only consider boats where this is true,
        /// so an inactive boat gets no messages, weather or visibility.
        /// </summary>
        public bool IsActive { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Dates here are plain strings; no format is enforced by this type.
        /// </summary>
        public string CreatedDate { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
        /// <summary>
        /// Owner and crew sent with a registration or an edit; not stored on the boat.
        /// </summary>
        [BsonIgnore]
        public UserModels Owner { get; set; }
        /// <summary>
        /// The crew list, carried like Owner only in requests.
        /// </summary>
        [BsonIgnore]
        public List<UserModels> Users { get; set; }
    }

    /// <summary>
    /// A read shape for listings; WeatherService reads its BoatID and BoatName.
    /// </summary>
    public class BoatWithOwnerDto
    {
        public string BoatID { get; set; }
        public string BoatName { get; set; }
        public string RegistrationNo { get; set; }
        public string PermitID { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// RegionID and Region are separate fields, so one can hold the id and the other a display
        /// value.
        /// </summary>
        public string RegionID { get; set; }
        public string Region { get; set; }
        public string DeviceID { get; set; }
        public string DeviceSerialNo { get; set; }
        public string OwnerId { get; set; }
        public bool IsActive { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
        public string SubscriptionStatus { get; set; }
        public string BoatImage { get; set; }
        public string OwnerName { get; set; }
        public string OwnerContact { get; set; }
        public OwnerDto Owner { get; set; }
        public List<OwnerDto> Users { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string GpsTime { get; set; }
        public string BoatStatus { get; set; }
        public string CellularStatus { get; set; }
        public string SatelliteStatus { get; set; }
        public string liveStatus { get; set; }
        public string Organization { get; set; }
        public string Setting { get; set; }
        public string Group { get; set; }
        public string MAC { get; set; }
        /// <summary>
        /// Nullable, so a boat with no arrival recorded serializes as null.
        /// </summary>
        public DateTime? ArrivalTime { get; set; }
        public string gpsstatus { get; set; }
        public string PostingDate { get; set; }
        public string CellularSignalStrength { get; set; }
        public string SatelliteSignalStrength { get; set; }
        public string Port { get; set; }
        /// <summary>
        /// FleetID is an int here but a string in FleetModel and BoatRelation, so values need
        /// converting between them.
        /// </summary>
        public int FleetID { get; set; }
        public string FleetName { get; set; }
        public int displayOrder { get; set; }
        /// <summary>
        /// Differs from IsActive only in case, which JSON names do not tell apart.
        /// </summary>
        [JsonIgnore]
        public bool isactive { get; set; }
    }

    /// <summary>
    /// A boat with its GPS history, as returned by GetBoatlist.
    /// </summary>
    public class BoatWithOwner
    {
        public string BoatID { get; set; }
        public string BoatName { get; set; }
        public string Region { get; set; }
        public List<GPSEntry> GPSHistory { get; set; }
    }

    /// <summary>
    /// The status flags returned by GetBoatStatus, with the subscription status alongside.
    /// </summary>
    public class BoatStatusInfo
    {
        public string BoatStatus { get; set; }
        public string CellularStatus { get; set; }
        public string SatelliteStatus { get; set; }
        public string liveStatus { get; set; }
        public string SubsciptionStatus { get; set; }
    }

    /// <summary>
    /// One row per boat from GetSubscriptionDetails, carrying the requesting user's role with it.
    /// </summary>
    public class SubscriptionDetails
    {
        public string BoatID { get; set; }
        public string BoatName { get; set; }
        public string BoatImage { get; set; }
        public string SubscriptionStatus { get; set; }
        public string Validity { get; set; }
        public string RoleID { get; set; }
        public string Rolename { get; set; }
    }

    /// <summary>
    /// One record per region reassignment of a boat, holding the old and new region ids and the
    /// assigned and unassigned times as strings.
    /// </summary>
    public class RegionBoatModel
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string RegionTransID { get; set; }
        public string BoatID { get; set; }
        public string OldRegionID { get; set; }
        public string NewRegionID { get; set; }
        public string AssignedFromDatetime { get; set; }
        public string UnAssignedFromDatetime { get; set; }
        public bool IsActive { get; set; }
        public string CreatedUserID { get; set; }
        public string CreatedDate { get; set; }
        public string ModifiedUserId { get; set; }
        public string ModifiedDate { get; set; }
    }

    public class FleetModel
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        /// <summary>
        /// A string key, referenced by BoatRelation.FleetID and TimelineSavedData.fleetId.
        /// </summary>
        public string FleetID { get; set; }
        public string FleetName { get; set; }
        public string Port { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// Places a boat in a fleet and group, with its display order and timeline mode.
    /// </summary>
    public class BoatRelation
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string FleetID { get; set; }
        public string BoatID { get; set; }
        public string GroupID { get; set; }
        public string TimelineMode { get; set; }
        public int DisplayOrder { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// A saved timeline layout for a fleet, with the saving user and selection mode.
    /// </summary>
    public class TimelineSavedData
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string fleetId { get; set; }
        public string fleetName { get; set; }
        public string portName { get; set; }
        public string savedBy { get; set; }
        public string GroupId { get; set; }
        public string SavedSelectionMode { get; set; }
        /// <summary>
        /// JSON object keyed by boat id, each with groupId and position.
        /// </summary>
        public string BoatsInfo { get; set; }
        public string BoatAlert { get; set; }
    }

    /// <summary>
    /// Country, State and Port form a lookup chain: State.CountryId refers to a country and
    /// Port.StateId to a state.
    /// </summary>
    public class Country
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string CountryId { get; set; }
        public string CountryName { get; set; }
    }

    public class State
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string StateId { get; set; }
        public string StateName { get; set; }
        public string CountryId { get; set; }
    }

    public class Port
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        /// <summary>
        /// The id that BoatModel.Region holds.
        /// </summary>
        public string PortId { get; set; }
        public string PortName { get; set; }
        public string StateId { get; set; }
    }
}
