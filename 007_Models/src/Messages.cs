/*
 * Records for alerts, events, received messages, notifications and forwarded messages stored in
 * MongoDB, report and weather row shapes, a file logger and an IST date formatter. Alert and event
 * packets share the same position and time fields and differ only in AlertType, AlertName and
 * AlertRoom against EventType and EventRoom. Positions and most times are strings; only a few
 * times, such as ReceivedTime and SendTime, are nullable DateTime. Log serialises its appends
 * across the threads of one process through a static lock.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Text.Json.Serialization;

namespace Models
{
    /// <summary>
    /// An alert packet (PKT 003).
    /// </summary>
    public class AlertEventData
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string BoatID { get; set; }
        public string MAC { get; set; }
        /// <summary>
        /// Two positions per packet: the current one and the one at trigger time, all as strings.
        /// </summary>
        public string CurrentLatitude { get; set; }
        public string CurrentLongitude { get; set; }
        public string CurrentTimeStamp { get; set; }
        public string CurrentTimeZone { get; set; }
        public string LastCommunicationTime { get; set; }
        public string TriggeredLatitude { get; set; }
        public string TriggeredLongitude { get; set; }
        public string TriggeredDate { get; set; }
        public string AlertType { get; set; }
        public string AlertName { get; set; }
        public string AlertRoom { get; set; }
        /// <summary>
        /// The lower-case name is used as-is for the stored element, so queries must spell it
        /// locationstatus.
        /// </summary>
        public string locationstatus { get; set; }
    }

    /// <summary>
    /// An event packet (PKT 004).
    /// </summary>
    public class EventData
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string BoatID { get; set; }
        public string MAC { get; set; }
        public string CurrentLatitude { get; set; }
        public string CurrentLongitude { get; set; }
        public string CurrentTimeStamp { get; set; }
        public string CurrentTimeZone { get; set; }
        public string LastCommunicationTime { get; set; }
        public string TriggeredLatitude { get; set; }
        public string TriggeredLongitude { get; set; }
        public string TriggeredDate { get; set; }
        public string EventType { get; set; }
        public string EventRoom { get; set; }
        public string locationstatus { get; set; }
    }

    /// <summary>
    /// A message received from a boat: an SOS or a weather request, by packet or by satellite.
    /// UserId lists the users who have read it, Deletedusers those who have removed it.
    /// </summary>
    public class TableReceivedMessage
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string ReceiverID { get; set; }
        public string ReceivedMessageID { get; set; }
        public string BoatID { get; set; }
        public string Boatname { get; set; }
        public string Ownername { get; set; }
        public string OwnerContact { get; set; }
        public string DeviceSerialNo { get; set; }
        public string MessageType { get; set; }
        public string AlertMessage { get; set; }
        public string Code { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// A missing element leaves IsActive at its default, false.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// The driver stores DateTime as UTC and reads it back with Kind Utc by default, the form
        /// ToIST below expects; null means no time was set.
        /// </summary>
        public DateTime? ReceivedTime { get; set; }
        /// <summary>
        /// SystemTime and GeneratedDeviceTime are strings beside the ReceivedTime DateTime, so they
        /// cannot be compared with it without a parse.
        /// </summary>
        public string SystemTime { get; set; }
        public string GeneratedDeviceTime { get; set; }
        public string TimeZone { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string locationstatus { get; set; }
        public string BoatStatus { get; set; }
        public string TriggeredLatitude { get; set; }
        public string TriggeredLongitude { get; set; }
        public string TriggeredDate { get; set; }
        public string WeatherRequestedDate { get; set; }
        public string UserId { get; set; }
        public string Deletedusers { get; set; }
    }

    public class NotificationData
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string NotificationID { get; set; }
        public string BoatID { get; set; }
        public string BoatName { get; set; }
        public string AlertName { get; set; }
        public string ReceivedTime { get; set; }
        public string MobileKey { get; set; }
        public string UserID { get; set; }
        /// <summary>
        /// Isactive is cased differently from TableReceivedMessage.IsActive, so the stored element
        /// names differ between the two collections.
        /// </summary>
        public bool Isactive { get; set; }
        public string Status { get; set; }
        public string NotificationType { get; set; }
    }

    /// <summary>
    /// Plain counters with no storage mapping; each count is 0 unless set.
    /// </summary>
    public class NotificationCounts
    {
        public int SosCount { get; set; }
        public int AlertCount { get; set; }
        public int SubscriptionCount { get; set; }
    }

    /// <summary>
    /// A message for a boat's device, handed out on the boat's next keep-alive while Queued.
    /// </summary>
    public class ForwardMessageData
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string ForwardMessageIdentifier { get; set; }
        public string ForwardMessageID { get; set; }
        public string DeviceSerialNo { get; set; }
        public string CustomMessage { get; set; }
        public string MessageStatus { get; set; }
        public DateTime? SendTime { get; set; }
    }

    /// <summary>
    /// Both lists are null unless filled in; nothing here creates them.
    /// </summary>
    public class IncomingOutgoing
    {
        public List<TableReceivedMessage> Incomingdata { get; set; }
        public List<OutgoingmessageData> Outgoingdata { get; set; }
    }

    /// <summary>
    /// One row of the SOS report.
    /// </summary>
    public class ExportSOSDatas
    {
        public string BoatID { get; set; }
        public string Boatname { get; set; }
        public string AlertMessage { get; set; }
        public string Code { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        /// <summary>
        /// These three are nullable DateTime while TableReceivedMessage.TriggeredDate is a string,
        /// so filling TriggerdTime from it needs a parse.
        /// </summary>
        public DateTime? ReceivedTime { get; set; }
        public DateTime? SendTime { get; set; }
        public DateTime? TriggerdTime { get; set; }
        public string DeviceSerialNo { get; set; }
        public string MessageStatus { get; set; }
        public string Ownername { get; set; }
        public string OwnerContact { get; set; }
        public string Remarks { get; set; }
    }

    public class SosAlerts
    {
        /// <summary>
        /// Code is an int here but a string in TableReceivedMessage.
        /// </summary>
        public int Code { get; set; }
        public string Alert { get; set; }
    }

    public class HourlyWeather
    {
        public string Time { get; set; }
        /// <summary>
        /// Readings are doubles and stay 0 when not set, so a missing value cannot be told apart
        /// from a real zero.
        /// </summary>
        public double AirTemperature { get; set; }
        public double Pressure { get; set; }
        public double Humidity { get; set; }
        public double WindSpeed { get; set; }
        public double WindDirection { get; set; }
        public double CloudCover { get; set; }
        public double Precipitation { get; set; }
        public double WaveHeight { get; set; }
    }

    public class LoginCrypt
    {
    }

    public class Log
    {
        /// <summary>
        /// Static, so every Log instance shares this one lock and lines from concurrent writelog
        /// calls in one process never interleave; other processes are not covered.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// Appends one timestamped line to Logs/log.txt under the working directory.
        /// </summary>
        public void writelog(string message)
        {
            // The path is resolved from the working directory at each call, not from the
            // application's base directory.
            var folder = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Logs");
            lock (FileLock)
            {
                // CreateDirectory does nothing when the folder exists; calling it on every write
                // recreates the folder if it is removed while running.
                System.IO.Directory.CreateDirectory(folder);
                // The stamp is local time from DateTime.Now, not IST from ToIST. Any I/O exception
                // propagates to the caller.
                System.IO.File.AppendAllText(System.IO.Path.Combine(folder, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// A UTC time as Indian Standard Time (UTC+05:30), written like the other stored dates.
        /// </summary>
        public static string ToIST(this DateTime utc)
        {
            // Kind is not checked, so any DateTime is shifted by 330 minutes. For example,
            // 18:45:00 becomes 00:15:00, and the date rolls to the next day. The day-month-year
            // format does not sort correctly as text.
            return utc.AddMinutes(330).ToString("dd-MM-yyyy HH:mm:ss");
        }
    }
}
