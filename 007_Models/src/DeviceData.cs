/*
 * Data shapes for device packets, stored in MongoDB and sent as JSON. A keep-alive record keeps
 * its DATA block as an untyped BsonDocument. A DeviceData record maps the same kind of block onto
 * a typed tree: a master bridge unit with boat-level status groups, a slave bridge unit with five
 * rooms, and a weather station part. Every reading is a string, so values arrive as the device
 * wrote them, and any parsing happens in the code that reads these classes. Both top-level records
 * use a MongoDB ObjectId key that JSON output leaves out. RoomStatus is a flat view of the rooms
 * keyed by BoatID.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Text.Json.Serialization;

namespace Models
{
    /// <summary>
    /// A keep-alive packet (PKT 001) as received; DATA keeps the device's raw MBU, SBU and WST
    /// strings.
    /// </summary>
    public class KeepAliveData
    {
        /// <summary>
        /// BsonId makes this the document's _id and BsonRepresentation stores it as an ObjectId;
        /// JsonIgnore keeps it out of System.Text.Json output, so API clients never receive it.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string BoatID { get; set; }
        public string MAC { get; set; }
        /// <summary>
        /// Position is a single GPS string here, where the alert and event packets carry separate
        /// latitude and longitude strings.
        /// </summary>
        public string GPS { get; set; }
        /// <summary>
        /// Timestamp, time zone and weekday are kept as three separate unparsed strings, so no
        /// field here holds a comparable date.
        /// </summary>
        public string CurrentTimeStamp { get; set; }
        public string CurrentTimeZone { get; set; }
        public string CurrentWeekOfDay { get; set; }
        /// <summary>
        /// DATA is stored with whatever elements arrived, since a BsonDocument needs no class map,
        /// but JsonIgnore drops it from every JSON response for a keep-alive.
        /// </summary>
        [JsonIgnore]
        public BsonDocument DATA { get; set; }
        public string LastCommunicationTime { get; set; }
    }

    /// <summary>
    /// The latest parsed unit and room readings of one device, one document per MAC.
    /// </summary>
    public class DeviceData
    {
        /// <summary>
        /// Same key handling as KeepAliveData.Id: the ObjectId _id is never sent to JSON clients.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string BoatID { get; set; }
        public string MAC { get; set; }
        public string GPS { get; set; }
        public string CurrentTimeStamp { get; set; }
        public string CurrentTimeZone { get; set; }
        public string CurrentWeekOfDay { get; set; }
        /// <summary>
        /// DATA is typed here, so the driver maps nested documents by property name onto DATA, MBU,
        /// SBU and the room classes. None of these classes carries BsonIgnoreExtraElements, so with
        /// the driver's default settings a stored element they lack makes reading the document
        /// throw.
        /// </summary>
        public DATA DATA { get; set; }
        public string LastCommunicationTime { get; set; }
    }

    /// <summary>
    /// Any of the three parts is null when its element is absent from the stored document.
    /// </summary>
    public class DATA
    {
        /// <summary>
        /// The stored element name follows the property name, MasterBridgeUnit, not the type name
        /// MBU; the same holds for SlaveBridgeUnit and WeatherStation.
        /// </summary>
        public MBU MasterBridgeUnit { get; set; }
        public SBU SlaveBridgeUnit { get; set; }
        public WST WeatherStation { get; set; }
    }
    /// <summary>
    /// Boat-level status groups, one class per subsystem, each holding status strings.
    /// </summary>
    public class MBU
    {
        public Boat Boat { get; set; }
        public EmergencyUnit EmergencyUnit { get; set; }
        public Bluetooth Bluetooth { get; set; }
        public Cellular Cellular { get; set; }
        public Satellite Satellite { get; set; }
        public Boatlocator BoatLocator { get; set; }
        public Netlocator Netlocator { get; set; }
        public Hmi Hmi { get; set; }
    }
    /// <summary>
    /// Five rooms; each room class prefixes its properties with its own room code, so the same
    /// reading has a different element name in each room.
    /// </summary>
    public class SBU
    {
        public EngineRoom EngineRoom { get; set; }
        public CaptionRoom CaptionRoom { get; set; }
        public AccomadationRoom AccomadationRoom { get; set; }
        public ColdStorageRoom ColdStorageRoom { get; set; }
        public DeepFreezerRoom DeepFreezerRoom { get; set; }
    }
    public class Boat
    {
        public string BoatStatus { get; set; }
        public string BoatSignalStatus { get; set; }
    }
    /// <summary>
    /// One tamper flag, eight emergency inputs, four onboard outputs and eight extended outputs,
    /// all strings.
    /// </summary>
    public class EmergencyUnit
    {
        public string EmergencyTamper { get; set; }
        public string EmergencyInput1 { get; set; }
        public string EmergencyInput2 { get; set; }
        public string EmergencyInput3 { get; set; }
        public string EmergencyInput4 { get; set; }
        public string EmergencyInput5 { get; set; }
        public string EmergencyInput6 { get; set; }
        public string EmergencyInput7 { get; set; }
        public string EmergencyInput8 { get; set; }
        public string OnboardOutput1 { get; set; }
        public string OnboardOutput2 { get; set; }
        public string OnboardOutput3 { get; set; }
        public string OnboardOutput4 { get; set; }
        public string ExtendedOutput1 { get; set; }
        public string ExtendedOutput2 { get; set; }
        public string ExtendedOutput3 { get; set; }
        public string ExtendedOutput4 { get; set; }
        public string ExtendedOutput5 { get; set; }
        public string ExtendedOutput6 { get; set; }
        public string ExtendedOutput7 { get; set; }
        public string ExtendedOutput8 { get; set; }
    }
    public class Bluetooth
    {
        public string BluetoothStatus { get; set; }
        /// <summary>
        /// These counts are strings, so totals or comparisons need a parse first.
        /// </summary>
        public string TotalVoyagersCount { get; set; }
        public string VoyagersunHealthCount { get; set; }
        public string PanicVoyagersCount { get; set; }
        public string VoyagersTagsStatus { get; set; }
    }
    public class Cellular
    {
        public string CellularSignalStrength { get; set; }
        public string CellularNetMode { get; set; }
    }
    public class Satellite
    {
        public string SatelliteStatus { get; set; }
    }
    public class Boatlocator
    {
        public string BoatLocatorStatus { get; set; }
    }
    public class Netlocator
    {
        public string TotalNetLocator { get; set; }
        /// <summary>
        /// Total and unhealthy net locator counts sit beside a single NetLocator string; nothing
        /// here ties them to each other.
        /// </summary>
        public string NetLocatorunHealthy { get; set; }
        public string NetLocator { get; set; }
    }
    public class Hmi
    {
        public string HMIStatus { get; set; }
    }
    /// <summary>
    /// 22 properties against the 19 of each other room: Bilgesensor1 and Bilgesensor2 take the
    /// places of Spare2IN and Spare3IN, BilgePump takes the place of Spare2, and CoolantTemp,
    /// OilPressure and RPM are extra.
    /// </summary>
    public class EngineRoom
    {
        public string ENG_Communication { get; set; }
        public string ENG_Tamper { get; set; }
        public string ENG_Panic { get; set; }
        public string ENG_Help { get; set; }
        public string ENG_ACKInput { get; set; }
        public string ENG_PIR { get; set; }
        public string ENG_DoorSensor { get; set; }
        public string ENG_Spare1IN { get; set; }
        public string ENG_Bilgesensor1 { get; set; }
        public string ENG_Bilgesensor2 { get; set; }
        public string ENG_Smoke { get; set; }
        public string ENG_Light1 { get; set; }
        public string ENG_Light2 { get; set; }
        public string ENG_Fan1 { get; set; }
        public string ENG_Fan2 { get; set; }
        public string ENG_Spare1 { get; set; }
        public string ENG_BilgePump { get; set; }
        public string ENG_InternalTemperature { get; set; }
        public string ENG_InternalHumidity { get; set; }
        public string ENG_CoolantTemp { get; set; }
        public string ENG_OilPressure { get; set; }
        public string ENG_RPM { get; set; }
    }
    /// <summary>
    /// The layout here is shared by the accommodation, cold storage and deep freezer rooms; only
    /// the CPR, ACR, CSR or DFR prefix changes.
    /// </summary>
    public class CaptionRoom
    {
        public string CPR_Communication { get; set; }
        public string CPR_Tamper { get; set; }
        public string CPR_Panic { get; set; }
        public string CPR_Help { get; set; }
        public string CPR_ACKInput { get; set; }
        public string CPR_PIR { get; set; }
        public string CPR_DoorSensor { get; set; }
        public string CPR_Spare1IN { get; set; }
        public string CPR_Spare2IN { get; set; }
        public string CPR_Spare3IN { get; set; }
        public string CPR_Smoke { get; set; }
        public string CPR_Light1 { get; set; }
        public string CPR_Light2 { get; set; }
        public string CPR_Fan1 { get; set; }
        public string CPR_Fan2 { get; set; }
        public string CPR_Spare1 { get; set; }
        public string CPR_Spare2 { get; set; }
        public string CPR_InternalTemperature { get; set; }
        public string CPR_InternalHumidity { get; set; }
    }
    public class AccomadationRoom
    {
        public string ACR_Communication { get; set; }
        public string ACR_Tamper { get; set; }
        public string ACR_Panic { get; set; }
        public string ACR_Help { get; set; }
        public string ACR_ACKInput { get; set; }
        public string ACR_PIR { get; set; }
        public string ACR_DoorSensor { get; set; }
        public string ACR_Spare1IN { get; set; }
        public string ACR_Spare2IN { get; set; }
        public string ACR_Spare3IN { get; set; }
        public string ACR_Smoke { get; set; }
        public string ACR_Light1 { get; set; }
        public string ACR_Light2 { get; set; }
        public string ACR_Fan1 { get; set; }
        public string ACR_Fan2 { get; set; }
        public string ACR_Spare1 { get; set; }
        public string ACR_Spare2 { get; set; }
        public string ACR_InternalTemperature { get; set; }
        public string ACR_InternalHumidity { get; set; }
    }
    public class ColdStorageRoom
    {
        public string CSR_Communication { get; set; }
        public string CSR_Tamper { get; set; }
        public string CSR_Panic { get; set; }
        public string CSR_Help { get; set; }
        public string CSR_ACKInput { get; set; }
        public string CSR_PIR { get; set; }
        public string CSR_DoorSensor { get; set; }
        public string CSR_Spare1IN { get; set; }
        public string CSR_Spare2IN { get; set; }
        public string CSR_Spare3IN { get; set; }
        public string CSR_Smoke { get; set; }
        public string CSR_Light1 { get; set; }
        public string CSR_Light2 { get; set; }
        public string CSR_Fan1 { get; set; }
        public string CSR_Fan2 { get; set; }
        public string CSR_Spare1 { get; set; }
        public string CSR_Spare2 { get; set; }
        public string CSR_InternalTemperature { get; set; }
        public string CSR_InternalHumidity { get; set; }
    }
    /// <summary>
    /// The last of the four matching rooms, so code that handles rooms generically has to treat
    /// EngineRoom on its own.
    /// </summary>
    public class DeepFreezerRoom
    {
        public string DFR_Communication { get; set; }
        public string DFR_Tamper { get; set; }
        public string DFR_Panic { get; set; }
        public string DFR_Help { get; set; }
        public string DFR_ACKInput { get; set; }
        public string DFR_PIR { get; set; }
        public string DFR_DoorSensor { get; set; }
        public string DFR_Spare1IN { get; set; }
        public string DFR_Spare2IN { get; set; }
        public string DFR_Spare3IN { get; set; }
        public string DFR_Smoke { get; set; }
        public string DFR_Light1 { get; set; }
        public string DFR_Light2 { get; set; }
        public string DFR_Fan1 { get; set; }
        public string DFR_Fan2 { get; set; }
        public string DFR_Spare1 { get; set; }
        public string DFR_Spare2 { get; set; }
        public string DFR_InternalTemperature { get; set; }
        public string DFR_InternalHumidity { get; set; }
    }

    /// <summary>
    /// Communication status of each room of a boat, from its latest device data.
    /// </summary>
    public class RoomStatus
    {
        /// <summary>
        /// Holds BoatID but no MAC, and each room is reduced to one string rather than its room
        /// object.
        /// </summary>
        public string BoatID { get; set; }
        /// <summary>
        /// Property names match the SBU properties, but each value is a single status string, not
        /// the room object.
        /// </summary>
        public string EngineRoom { get; set; }
        public string CaptionRoom { get; set; }
        public string AccomadationRoom { get; set; }
        public string ColdStorageRoom { get; set; }
        public string DeepFreezerRoom { get; set; }
    }
}
