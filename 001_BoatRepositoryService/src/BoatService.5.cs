/*
 * Computes a combined status for one active boat from three reads: its boat record, the newest
 * telemetry reading from the boat's recorded device, and its newest SOS notification that has a
 * received message ID. A reading counts as active only if its timestamp parses and is at most five
 * hours old. The active readings then set the boat, cellular and satellite values, each falling
 * back to "Disable". ParseUtc turns the stored timestamp strings into UTC so both ages are
 * measured against the same clock. Any exception is logged and turned into an all-"Disable",
 * "Offline" result.
 */
using System;
using Models;
using System.Linq;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using MongoDBContext;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {

        // Method to get combined status

        public BoatStatusInfo GetBoatStatus(string boatId)
        {
            try
            {
                // Read once, so both age checks measure against the same instant.
                DateTime? now = DateTime.UtcNow;
                var boatdetails = _boatModel.Find(boat => boat.BoatID == boatId && boat.IsActive == true).FirstOrDefault();
                var deviceData = _devicedata
                .Find(u => u.BoatID == boatId && u.MAC == boatdetails.DeviceID)
                .SortByDescending(a => a.CurrentTimeStamp)
                .FirstOrDefault();
                // Notifications without a ReceivedMessageID are ignored. The latest by
                // GeneratedDeviceTime is kept.
                var sosData = _SosNotification
                .Find(a => a.BoatID == boatId && a.ReceivedMessageID != null)
                .SortByDescending(a => a.GeneratedDeviceTime)
                .FirstOrDefault();
                // UTC safe parsing
                DateTime? deviceUtc = ParseUtc(deviceData?.CurrentTimeStamp);
                DateTime? sosUtc = ParseUtc(sosData?.GeneratedDeviceTime);
                // "Active" means a timestamp parsed and is at most 5 hours old, as in
                // GetBoatStatusInfo.
                bool deviceActive = now.HasValue  && deviceUtc.HasValue && now - deviceUtc <= TimeSpan.FromHours(5);
                bool sosActive =  now.HasValue && sosUtc.HasValue && now - sosUtc <= TimeSpan.FromHours(5);
                // Either source alone is enough. For example, a device reading six hours old with
                // an SOS two hours old still gives "Online".
                string liveStatus = deviceActive || sosActive ? "Online" : "Offline";
                // default safety
                string boatStatus = "Disable";
                string cellularstatus= "Disable";
                // Signal strength is read only from an active device reading. A missing part of
                // the nested path gives "Disable".
                cellularstatus = deviceActive
    ? deviceData
        ?.DATA
        ?.MasterBridgeUnit
        ?.Cellular
        ?.CellularSignalStrength
      ?? "Disable"
    : "Disable";

                // If neither source is active, boatStatus stays "Disable". When both are active,
                // the newer timestamp decides: an SOS at 10:05 beats a device reading at 10:00.
                if (deviceActive && sosActive)
                {
                    // SOS is newer or same → SOS decides
                    boatStatus = (sosUtc >= deviceUtc)
                        ? sosData?.BoatStatus ?? "Disable"
                        : deviceData?.DATA?.MasterBridgeUnit?.Boat?.BoatStatus ?? "Disable";
                }
                else if (sosActive)
                {
                    // ✅ Only SOS active → SOS decides
                    boatStatus = sosData?.BoatStatus ?? "Disable";
                }
                else if (deviceActive)
                {
                    // ✅ Only device active → Device decides
                    boatStatus = deviceData?.DATA?.MasterBridgeUnit?.Boat?.BoatStatus ?? "Disable";
                }
                string satelliteStatus = "Disable";
                
                // Device Logic


                if (deviceActive)
                {
                    // Any missing level of the nested device data yields "Disable".
                    satelliteStatus = deviceData?.DATA?.MasterBridgeUnit?.Satellite?.SatelliteStatus ?? "Disable";
                }
                else if (sosActive)
                {
                    // With only SOS active, "Online" is set without reading any SOS field.
                    satelliteStatus = "Online";
                }

                // Without a boat record, the subscription status is an empty string.
                return new BoatStatusInfo
                {
                    BoatStatus = boatStatus ?? "Disable",
                    CellularStatus= cellularstatus,
                    SatelliteStatus = satelliteStatus,
                    liveStatus = liveStatus,
                    SubsciptionStatus = boatdetails?.SubscriptionStatus ?? string.Empty
                };
            }
            catch (Exception ex)
            {
                // Callers never receive the exception. They get the same fixed offline defaults as
                // when no data exists.
                Console.WriteLine($"Error in GetBoatStatus: {ex.Message}");

                return new BoatStatusInfo
                {
                    BoatStatus = "Disable",
                    CellularStatus = "Disable",
                    SatelliteStatus = "Disable",
                    liveStatus = "Offline",
                    SubsciptionStatus=""
                };
            }
        }

        /// <summary>
        /// Returns null for blank or unparseable text. Text with a zone or offset is converted to
        /// UTC; text without one is taken as UTC. For example, "10:00" with no zone becomes
        /// 10:00 UTC.
        /// </summary>
        private DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Parse and FORCE UTC
            if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            {
                // AdjustToUniversal returns a value of Kind Utc. For example, "12:00+02:00"
                // becomes 10:00 UTC.
                return dt;
            }

            return null;
        }

    }
}
