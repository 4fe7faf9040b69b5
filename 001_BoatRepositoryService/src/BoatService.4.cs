/*
 * Gathers a boat's position fixes from device or keep-alive readings, SOS notifications, alerts
 * and events in MongoDB, and reduces them to the newest active fix or the newest ten. It also
 * builds per-user boat lists and removes a boat from a user. Device and keep-alive rows carry the
 * fix as one '$'-separated string (latitude, longitude, flag), while the other sources carry
 * separate coordinates and a locationstatus. GetallBoatlistByUserID drives most calls: for each
 * boat it takes a fix from _GetLatestActiveGPS and status values from GetBoatStatusInfo, which
 * compares device and SOS recency against a five-hour window. All queries and the single update
 * run as synchronous driver calls on collections reached through fields of the class.
 */
using BoatRepository.Service;
using Models;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDBContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {

        /// <summary>
        ///  Latest active location across device, SOS, alert and event data (by ReceivedTime)
        /// </summary>
        public GPSEntry _GetLatestActiveGPS(string boatId)
        {
            // Each record type is read separately: the newest active record per collection is
            // fetched, so an invalid newest record does not hide an older active fix.
            var lat = null as string;
            // lat, lon and status stay null unless the device GPS string is split below; an entry
            // built from nulls is dropped later by the Active filter.
            var lon = null as string;
            var status = null as string;

            // Fetch latest from each collection first
            var deviceData = _devicedata.Find(a => a.BoatID == boatId && a.GPS.Contains("$A"))
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            // SOS rows are ordered by GeneratedDeviceTime, while alerts and events below are
            // ordered by CurrentTimeStamp; each sort and the FirstOrDefault run in the query, so
            // only one document per collection is read.
            var sosData = _SosNotification.Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.GeneratedDeviceTime)
                .FirstOrDefault();

            // Alerts and events store their fix in CurrentLatitude and CurrentLongitude rather
            // than in a packed GPS string.
            var alertData = _Alertdata.Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            var eventData = _Eventdata.Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            // Holds at most four candidates, one per source, which are compared by time at the
            // end.
            var gpsEntries = new List<GPSEntry>();

            // DeviceData
            if (deviceData != null)
            {
                // The query already required "$A" in GPS, so this test mainly keeps Split away
                // from a null or empty string.
                if (!string.IsNullOrEmpty(deviceData.GPS) && deviceData.GPS.Contains("$"))
                {
                    // For a value such as "12.5$80.2$A" the split gives ["12.5", "80.2", "A"], so
                    // latitude is "12.5", longitude "80.2" and status "Active".
                    var gpsSplit = deviceData.GPS.Split('$');
                    lat = gpsSplit[0];
                    lon = gpsSplit[1];
                    // Only an exact "A" in the third segment counts as Active; anything else
                    // becomes "Invalid" and is removed by the filter below.
                    status = gpsSplit[2] == "A" ? "Active" : "Invalid";
                }

                // Convert.ToDateTime throws on a timestamp it cannot read, and that exception
                // reaches the caller because this method has no catch.
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = deviceData.BoatID,
                    Latitude = lat,
                    Longitude = lon,
                    ReceivedTime = Convert.ToDateTime(deviceData.CurrentTimeStamp),
                    status = status
                });
            }

            // SOS Notification
            if (sosData != null)
            {
                // The SOS fix is timed by the device-generated time, and its status is copied as
                // stored, which the query limited to "Active".
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = sosData.BoatID,
                    Latitude = sosData.Latitude,
                    Longitude = sosData.Longitude,
                    ReceivedTime = Convert.ToDateTime(sosData.GeneratedDeviceTime),
                    status = sosData.locationstatus
                });
            }

            // Alert Event
            if (alertData != null)
            {
                // Alert fixes are timed by CurrentTimeStamp, the same field the alert query sorts
                // on.
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = alertData.BoatID,
                    Latitude = alertData.CurrentLatitude,
                    Longitude = alertData.CurrentLongitude,
                    ReceivedTime = Convert.ToDateTime(alertData.CurrentTimeStamp),
                    status = alertData.locationstatus
                });
            }

            // Event Data
            if (eventData != null)
            {
                // Event rows map the same way as alerts, so the two sources are compared on equal
                // terms.
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = eventData.BoatID,
                    Latitude = eventData.CurrentLatitude,
                    Longitude = eventData.CurrentLongitude,
                    ReceivedTime = Convert.ToDateTime(eventData.CurrentTimeStamp),
                    status = eventData.locationstatus
                });
            }

            // Order by latest ReceivedTime across all
            var latestActiveGPS = gpsEntries
            .Where(x => x != null && x.status == "Active")        // filter status == Active
            .OrderByDescending(x => x.ReceivedTime.ToUniversalTime())
                .FirstOrDefault();


            // The pick above compares times after ToUniversalTime, which treats Unspecified-kind
            // values as local, and matches "Active" case-sensitively; if no candidate passes,
            // latestActiveGPS is null and null is returned.
            if (latestActiveGPS == null)
            {
                return null;
            }
            return latestActiveGPS;
        }


        /// <summary>
        /// Latest active location across keep-alive, SOS, alert and event data
        /// </summary>
        public GPSEntry GetLatestActiveGPS(string boatId)
        {
            // Unlike _GetLatestActiveGPS, this variant reads keep-alive rows instead of device
            // data, parses times with TryParse, and first checks that the boat exists and is
            // active.
            var gpsEntries = new List<GPSEntry>();

            // Get boat details
            var boatdetails = _boatModel.Find(boat => boat.BoatID == boatId && boat.IsActive == true).FirstOrDefault();


            // boatdetails is null when the boat is missing or inactive, and there is no position.
            if (boatdetails == null)
            {
                // Callers get null here, which is the same value they get when no source has an
                // active fix.
                return null;
            }
            // Keep-alive rows are also limited to the boat's current device MAC, so rows from a
            // replaced device are ignored.
            var latestKeepAlive = _KeepAlivedata.Find(a => a.BoatID == boatId && a.MAC == boatdetails.DeviceID && a.GPS.Contains("$A"))
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            // The keep-alive entry is added only when GPS contains '$'. Its time falls back to
            // DateTime.MinValue when CurrentTimeStamp cannot be parsed, so such a row sorts last
            // instead of throwing.
            if (latestKeepAlive != null && !string.IsNullOrEmpty(latestKeepAlive.GPS) && latestKeepAlive.GPS.Contains("$"))
            {
                // Segments are read by position: index 0 is latitude, 1 is longitude and 2 is the
                // A flag.
                var parts = latestKeepAlive.GPS.Split('$');
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = latestKeepAlive.BoatID,
                    Latitude = parts[0],
                    Longitude = parts[1],
                    ReceivedTime = DateTime.TryParse(latestKeepAlive.CurrentTimeStamp?.ToString(), out var devTime)
                        ? devTime
                        : DateTime.MinValue,
                    status = parts[2] == "A" ? "Active" : "Invalid"
                });
            }
            // 2. Latest active GPS from SOS Notification
            var latestActiveSos = _SosNotification
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.GeneratedDeviceTime)
                .FirstOrDefault();

            // An SOS row whose GeneratedDeviceTime cannot be parsed still takes part, but with
            // DateTime.MinValue it only wins when every other candidate is missing or also at
            // MinValue.
            if (latestActiveSos != null)
            {
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = latestActiveSos.BoatID,
                    Latitude = latestActiveSos.Latitude,
                    Longitude = latestActiveSos.Longitude,
                    ReceivedTime = DateTime.TryParse(latestActiveSos.GeneratedDeviceTime?.ToString(), out var sosTime)
                        ? sosTime
                        : DateTime.MinValue,
                    status = latestActiveSos.locationstatus
                });
            }

            // 3. Latest active GPS from Alerts
            var latestActiveAlert = _Alertdata
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            // Alerts go through the same null check, MinValue fallback and status copy as the SOS
            // row.
            if (latestActiveAlert != null)
            {
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = latestActiveAlert.BoatID,
                    Latitude = latestActiveAlert.CurrentLatitude,
                    Longitude = latestActiveAlert.CurrentLongitude,
                    ReceivedTime = DateTime.TryParse(latestActiveAlert.CurrentTimeStamp?.ToString(), out var alertTime)
                        ? alertTime
                        : DateTime.MinValue,
                    status = latestActiveAlert.locationstatus
                });
            }

            // 4. Latest active GPS from Events
            var latestActiveEvent = _Eventdata
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            // Events are the fourth and last candidate source.
            if (latestActiveEvent != null)
            {
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = latestActiveEvent.BoatID,
                    Latitude = latestActiveEvent.CurrentLatitude,
                    Longitude = latestActiveEvent.CurrentLongitude,
                    ReceivedTime = DateTime.TryParse(latestActiveEvent.CurrentTimeStamp?.ToString(), out var evtTime)
                        ? evtTime
                        : DateTime.MinValue,
                    status = latestActiveEvent.locationstatus
                });
            }

            // 3. Latest overall among Active GPS
            var latestActiveGPS = gpsEntries
                .Where(x => x != null && string.Equals(x.status, "Active", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.ReceivedTime)
                .FirstOrDefault();


            // The status compare here ignores case, and ReceivedTime is ordered as stored with no
            // UTC conversion. For example, an alert at 10:05 beats an SOS at 09:50; null is
            // returned when the list is empty.
            return latestActiveGPS;
        }

        /// <summary>
        /// GetLatest10GPS (latest 10 active locations across keep-alive, SOS, alert and event data)
        /// </summary>
        public List<GPSEntry> GetLatest10GPS(string boatId)
        {
            // This list is always returned, so callers receive an empty list rather than null for
            // an unknown boat.
            var gpsEntries = new List<GPSEntry>();

            // As in GetLatestActiveGPS, an unknown or inactive boat has no positions.
            var boatdetails = _boatModel.Find(boat => boat.BoatID == boatId && boat.IsActive == true).FirstOrDefault();
            if (boatdetails == null)
            {
                // Returns the still-empty list.
                return gpsEntries;
            }

            // 1. Keep-alive data
            var sosnotifications = _KeepAlivedata
                  .Find(a => a.BoatID == boatId && a.MAC == boatdetails.DeviceID && a.GPS.Contains("$A"))
                  .SortByDescending(x => x.CurrentTimeStamp)
                  .Limit(10)
                  .ToList();
            // Each source contributes at most 10 rows, so at most 40 candidates reach the final
            // sort, which trims them back to 10.
            foreach (var sos in sosnotifications)
            {
                // Rows whose GPS has no '$' are skipped entirely rather than added with empty
                // coordinates.
                if (!string.IsNullOrEmpty(sos.GPS) && sos.GPS.Contains("$"))
                {
                    // Missing segments fall back to "0.0" coordinates or "Invalid" status;
                    // "12.5$80.2" has no flag, so it becomes Invalid and is filtered out below.
                    var parts = sos.GPS.Split('$');
                    gpsEntries.Add(new GPSEntry
                    {
                        BoatID = sos.BoatID,
                        Latitude = parts.Length > 0 ? parts[0] : "0.0",
                        Longitude = parts.Length > 1 ? parts[1] : "0.0",
                        ReceivedTime = DateTime.TryParse(sos.CurrentTimeStamp?.ToString(), out var sosTime) ? sosTime : DateTime.MinValue,
                        status = parts.Length > 2 ? (parts[2] == "A" ? "Active" : "Invalid") : "Invalid"
                    });
                }
            }
            // 2. SOS Notification
            var eventnotifications = _SosNotification
                  .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                  .SortByDescending(x => x.GeneratedDeviceTime)
                  .Limit(10)
                  .ToList();
            // The SOS query already limits rows to locationstatus "Active", so each of these rows
            // enters the final Active filter as Active.
            foreach (var sos in eventnotifications)
                {
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = sos.BoatID,
                    Latitude = sos.Latitude,
                    Longitude = sos.Longitude,
                    ReceivedTime = DateTime.TryParse(sos.GeneratedDeviceTime?.ToString(), out var sosTime) ? sosTime : DateTime.MinValue,
                    status = sos.locationstatus
                });
            }

            // 3. Alerts
            var alert = _Alertdata
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .Limit(10)
                .ToList();
            // Up to 10 active alerts, newest first, are added on the same terms as SOS rows.
            foreach (var alerts in alert)
                {
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = alerts.BoatID,
                    Latitude = alerts.CurrentLatitude,
                    Longitude = alerts.CurrentLongitude,
                    ReceivedTime = DateTime.TryParse(alerts.CurrentTimeStamp?.ToString(), out var alertTime) ? alertTime : DateTime.MinValue,
                    status = alerts.locationstatus
                });
            }

            // 4. Events
            var eventData = _Eventdata
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .Limit(10)
                .ToList();
            // Events are added last; the order of addition does not matter because everything is
            // re-sorted below.
            foreach (var events in eventData)
            {
                gpsEntries.Add(new GPSEntry
                {
                    BoatID = events.BoatID,
                    Latitude = events.CurrentLatitude,
                    Longitude = events.CurrentLongitude,
                    ReceivedTime = DateTime.TryParse(events.CurrentTimeStamp?.ToString(), out var evtTime) ? evtTime : DateTime.MinValue,
                    status = events.locationstatus
                });
            }

            // 5. Order all by ReceivedTime DESC and take top 10 valid, attach serial numbers
            var latestActiveGPS = gpsEntries
                .Where(x => x != null && !string.IsNullOrEmpty(x.Latitude) && !string.IsNullOrEmpty(x.Longitude) &&
                            string.Equals(x.status, "Active", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.ReceivedTime)
                .Take(10)
                .Select((item, index) =>
                {
                    // SerialNo counts from 1 in newest-first order. Example: the newest fix gets 1
                    // and the tenth gets 10. The Select runs when ToList runs and writes into the
                    // GPSEntry objects built in this call.
                    item.SerialNo = index + 1;
                    return item;
                })
                .ToList();

            // At most 10 entries; each has non-empty coordinates and an Active status.
            return latestActiveGPS;
        }


        /// <summary>
        /// Delete Boat From User
        /// </summary>
        public bool DeleteBoatFromUser(string boatId, string userId)
        {
            // Failures are logged and rethrown, while an ordinary miss (boat or user not found)
            // returns false.
            try
            {
                // Step 1: Get boat
                var boat = _boatModel.Find(b => b.BoatID == boatId && b.IsActive == true).FirstOrDefault();
                // Only an active boat can be removed through this method; an inactive one returns
                // false and nothing is written.
                if (boat == null) return false;

                // The owner is read from the boat record before the user is changed, so the later
                // check knows whose ownership may need removing.
                string ownerId = boat.OwnerId;

                // Step 2: Get user
                var user = _usersCollection.Find(u => u.UserId == userId).FirstOrDefault();
                // A missing user also returns false before any write.
                if (user == null) return false;

                // Step 3: Remove boatId from user's list
                var boatList = string.IsNullOrWhiteSpace(user.BoatID)
                    ? new List<string>()
                    : user.BoatID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).ToList();

                // Matching ignores case and removes every copy. Example: "B1, b1 ,B2" trims to
                // ["B1","b1","B2"] and becomes ["B2"] when removing "B1".
                boatList.RemoveAll(b => b.Equals(boatId, StringComparison.OrdinalIgnoreCase));
                // An empty list is stored as null rather than as an empty string.
                string updatedBoatIds = boatList.Count > 0 ? string.Join(",", boatList) : null;

                // Step 4: Remove ownerId if applicable
                var ownerIdList = user.OwnerID ?? new List<string>();
                // The owner id stays on the user if any other boat still in the user's list is
                // active and has the same owner. Example: with boats B1 and B2 both owned by O1,
                // removing B1 keeps O1 because B2 remains.
                if (!string.IsNullOrEmpty(ownerId))
                {
                    // The query matches boat ids exactly as they remain in boatList, while the
                    // owner comparison afterwards ignores case.
                    var remainingWithOwner = _boatModel.Find(b => boatList.Contains(b.BoatID) && b.IsActive == true)
                        .ToList()
                        .Any(b => b.OwnerId.Equals(ownerId, StringComparison.OrdinalIgnoreCase));

                    if (!remainingWithOwner)
                    {
                        // Removes every case-insensitive copy of the owner id from the list that
                        // will be written back.
                        ownerIdList.RemoveAll(o => o.Equals(ownerId, StringComparison.OrdinalIgnoreCase));
                    }
                }

                // Step 5: Remove RoleId = 5 if owner is removed
                var roleIdList = string.IsNullOrEmpty(user.RoleId)
                    ? new List<string>()
                    : user.RoleId.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToList();

                // Role "5" is dropped only when no owner ids remain. Example: RoleId "3, 5" with
                // an empty owner list becomes "3".
                if (ownerIdList == null || ownerIdList.Count == 0)
                {
                    // The match is exact against the trimmed text, so a role such as "15" is kept.
                    roleIdList.RemoveAll(r => r == "5");
                }

                // An empty role list is stored as an empty string, which every reader can split.
                string updatedRoleIds = string.Join(",", roleIdList);

                // Step 6: Remove BoatConfiguration
                var updatedConfigurations = user.BoatConfigurations?
                    .Where(c => !c.BoatID.Equals(boatId, StringComparison.OrdinalIgnoreCase)).ToList();

                // Step 7: Perform update
                var update = Builders<UserModels>.Update
                    .Set(u => u.BoatID, updatedBoatIds)
                    .Set(u => u.OwnerID, ownerIdList)
                    .Set(u => u.BoatConfigurations, updatedConfigurations)
                    .Set(u => u.RoleId, updatedRoleIds);

                // All four fields are written in one UpdateOne call, so either all of them change
                // or none do.
                var result = _usersCollection.UpdateOne(u => u.UserId == userId, update);

                // ModifiedCount is 0 when the values set equal those already stored, so this can
                // return false even though the user exists.
                return result.ModifiedCount > 0;
            }
            catch (Exception ex)
            {
                // The message is written to the console and the original exception is rethrown to
                // the caller.
                Console.WriteLine("Error DeleteBoat: " + ex.Message);
                throw;
            }
        }



        /// <summary>
        /// Returns boat, cellular and satellite status by comparing the boat's latest device
        /// reading and latest SOS notification against the current UTC time. Any exception,
        /// including one while reading boatdetails.DeviceID when no active boat is found, is caught
        /// and yields Disable for all three.
        /// </summary>
        private BoatStatusInfo GetBoatStatusInfo(string boatId)
        {
            try
            {
                // The time is captured once so every recency test in this call uses the same
                // instant.
                var now = DateTime.UtcNow;

                // 1. Get boat details & device info
                var boatdetails = _boatModel
                    .Find(boat => boat.BoatID == boatId && boat.IsActive == true)
                    .FirstOrDefault();

                // Device readings are limited to the boat's current device MAC, so readings from
                // another device on the same boat are ignored.
                var deviceData = _devicedata
                    .Find(u => u.BoatID == boatId && u.MAC == boatdetails.DeviceID)
                    .SortByDescending(a => a.CurrentTimeStamp)
                    .FirstOrDefault();

                // Only SOS rows with a ReceivedMessageID count, and they are not filtered by MAC.
                var sosNotification = _SosNotification
                    .Find(a => a.BoatID == boatId && a.ReceivedMessageID != null)
                    .SortByDescending(a => a.GeneratedDeviceTime)
                    .FirstOrDefault();



                // 3. Default values
                var boatStatus = "Disable";
                // The three statuses start as "Disable" and keep that value unless a recent source
                // replaces them.
                var cellularStatus = "Disable";
                var satelliteStatus = "Disable";

                // Each parsed time is passed to IsWithin5Hours, which counts a time with no value
                // as not recent.
                var deviceTime = ParseUtc(deviceData?.CurrentTimeStamp);
                var sosTime = ParseUtc(sosNotification?.GeneratedDeviceTime);

                // The window is inclusive. Example: with now at 12:00, a reading at 07:00 counts
                // and one at 06:59 does not; a time later than now gives a negative gap and also
                // counts.
                bool IsWithin5Hours(DateTime? time) => time.HasValue && (now - time.Value) <= TimeSpan.FromHours(5);

                // 4. Boat & Cellular logic
                if (deviceData != null || sosNotification != null)
                {
                    bool isDeviceRecent = IsWithin5Hours(deviceTime);
                    bool isSosRecent = IsWithin5Hours(sosTime);

                    // When both sources are recent, boat status comes from the newer one, and a
                    // tie goes to SOS because the test is >=. Cellular status always comes from
                    // the device reading, since SOS rows supply none.
                    if (isDeviceRecent && isSosRecent)
                    {
                        // Compare by timestamp properly
                        if (sosTime >= deviceTime)
                        {
                            boatStatus = sosNotification.BoatStatus;
                        }
                        else
                        {
                            boatStatus = deviceData?.DATA?.MasterBridgeUnit?.Boat?.BoatStatus;
                        }

                        cellularStatus = deviceData?.DATA?.MasterBridgeUnit?.Cellular?.CellularSignalStrength;
                    }
                    else if (isSosRecent)
                    {
                        // With only SOS recent, cellular stays "Disable".
                        boatStatus = sosNotification.BoatStatus;
                    }
                    else if (isDeviceRecent)
                    {
                        // The null-conditional chains can yield null here; callers treat a blank
                        // result as "Disable".
                        boatStatus = deviceData?.DATA?.MasterBridgeUnit?.Boat?.BoatStatus;
                        cellularStatus = deviceData?.DATA?.MasterBridgeUnit?.Cellular?.CellularSignalStrength;
                    }
                    else
                    {
                        // Reached when at least one source exists but neither is within five
                        // hours.
                        boatStatus = "Disable";
                        cellularStatus = "Disable";
                    }
                }

                // 5. Satellite logic (separate since it depends on deviceData & sosNotification differently)
                if (IsWithin5Hours(deviceTime))
                {
                    // Satellite status is decided separately. A recent device reading supplies it,
                    // or "Disable" if the reading has none. Otherwise a recent SOS alone implies
                    // "Online".
                    satelliteStatus = deviceData?.DATA?.MasterBridgeUnit?.Satellite?.SatelliteStatus ?? "Disable";
                }
                else if (IsWithin5Hours(sosTime))
                {
                    satelliteStatus = "Online";
                }

                // Boat and cellular status may be null at this point, while satellite status is
                // never null.
                return new BoatStatusInfo
                {
                    BoatStatus = boatStatus,
                    CellularStatus = cellularStatus,
                    SatelliteStatus = satelliteStatus
                };
            }
            catch (Exception ex)
            {
                // Returning defaults keeps one failing boat from breaking the list it is part of.
                Console.WriteLine($"Error in GetBoatStatusInfo: {ex.Message}");
                return new BoatStatusInfo
                {
                    BoatStatus = "Disable",
                    CellularStatus = "Disable",
                    SatelliteStatus = "Disable"
                };
            }
        }
        /// <summary>
        /// Returns an active boat's name, id and region with up to ten recent fixes, or null when
        /// the boat is missing or inactive; errors are logged and rethrown.
        /// </summary>
        public BoatWithOwner GetBoatlist(string BoatID)
        {

            try
            {
                //fetch boat
                var boat = _boatModel.Find(boat => boat.BoatID == BoatID && boat.IsActive == true).FirstOrDefault();
                // GetLatest10GPS repeats the active-boat check, so the history is empty only when
                // no qualifying fixes exist.
                if (boat == null)
                    return null;

                //Fetch GPS
                var location = GetLatest10GPS(boat.BoatID);

                //  Return response
                return new BoatWithOwner
                {
                    BoatName = boat.BoatName,
                    BoatID = boat.BoatID,
                    Region = boat.Region,
                    GPSHistory = location
                };
            }
            catch (Exception ex)
            {
                // Logged under a different method name, then rethrown to the caller.
                Console.WriteLine($"Error GetBoatById: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Builds the map list for a user along one of two paths. Role "8" lists boats whose owners
        /// allow chart visibility. Any other role lists boats through the user's active fleet, its
        /// relations and saved timelines, then keeps one entry per boat.
        /// </summary>
        public async Task<List<BoatWithOwnerDto>> GetallBoatlistByUserID(string UserID)
        {
            try
            {
                // resultList is returned as-is by the early exits on both paths.
                var resultList = new List<BoatWithOwnerDto>();
                // Get user info
                var user = _usersCollection.Find(u => u.UserId == UserID).FirstOrDefault();
                // A missing user gets an empty list.
                if (user == null)
                {
                    // A missing user yields an empty list rather than null.
                    return resultList;
                }
                // The compare is exact against user.Role.
                if (user.Role == "8")
                {
                    // Parse BoatIDs from user.BoatID (comma separated)
                    var boatIds = (user.BoatID ?? "")
                                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Select(x => x.Trim())
                                    .ToList();

                    // Fetch active boat info for those IDs
                    var boatList = _boatModel
                        .Find(b => boatIds.Contains(b.BoatID)
                                   && b.IsActive == true)
                        .ToList();

                    {
                        // Fetch all boats associated with owners
                        foreach (var owner in (boatList ?? Enumerable.Empty<BoatModel>())
                            .Select(b => b.OwnerId)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .Distinct())
                        {
                            // For each distinct owner of the user's active boats, all of that
                            // owner's active boats are loaded, not only the user's.
                            var ownerBoats = _boatModel
                                .Find(b => b.OwnerId == owner && b.IsActive == true)
                                .ToList();

                            var ownerDetails = _usersCollection
                                .Find(o => o.UserId == owner && o.IsActive == true)
                                .FirstOrDefault();

                            // Owners who are inactive or have VisibleBoatsforChart off are
                            // skipped, which hides all their boats from this user.
                            if (ownerDetails == null || !ownerDetails.VisibleBoatsforChart)
                                continue;

                            // Fetch boats assigned to this user
                            var userBoats = _usersCollection
                                .Find(u => u.UserId == UserID && u.IsActive == true)
                                .FirstOrDefault()?.BoatID
                                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Select(b => b.Trim())
                                .ToList() ?? new List<string>();

                            // The user is read again with IsActive, so an inactive user gets no
                            // rows here. Only boats that are both in the user's list and the
                            // owner's active set appear; Intersect also removes duplicate ids.
                            foreach (var boatId in userBoats.Intersect(ownerBoats.Select(b => b.BoatID)))
                            {
                                var boat = ownerBoats.FirstOrDefault(b => b.BoatID == boatId);
                                if (boat == null) continue;

                                // Fetch latest active GPS
                                var latestGPS = _GetLatestActiveGPS(boat.BoatID);

                                // Boats without any active fix from _GetLatestActiveGPS are left
                                // out of the list.
                                if (latestGPS == null) continue;
                                // Parse ArrivalTime (keep as DateTime!)
                                DateTime parsedArrivalTime = DateTime.TryParse(latestGPS?.ReceivedTime.ToString(), out var parsedTime)
                                    ? parsedTime
                                    : DateTime.MinValue;

                                // These defaults replace any blank value GetBoatStatusInfo
                                // returns.
                                var boatStatus = "Disable";
                                var cellularStatus = "Disable";
                                var satelliteStatus = "Disable";

                                // Use GetBoatStatusInfo to fetch latest details from device/SOS/calculated time
                                var statusInfo = GetBoatStatusInfo(boatId);
                                // Each status is overwritten only when the result is not blank, so
                                // a null boat or cellular status stays "Disable".
                                if (!string.IsNullOrWhiteSpace(statusInfo.BoatStatus))
                                    boatStatus = statusInfo.BoatStatus;

                                if (!string.IsNullOrWhiteSpace(statusInfo.CellularStatus))
                                    cellularStatus = statusInfo.CellularStatus;

                                if (!string.IsNullOrWhiteSpace(statusInfo.SatelliteStatus))
                                    satelliteStatus = statusInfo.SatelliteStatus;

                                // Organization, Setting and Group are fixed values on this path,
                                // and no fleet fields are set.
                                resultList.Add(new BoatWithOwnerDto
                                {
                                    BoatID = boat.BoatID,
                                    BoatName = boat.BoatName,
                                    MAC = boat.DeviceID,
                                    Organization = "",
                                    Setting = "1",
                                    OwnerId = owner,
                                    Group = "0",
                                    Latitude = latestGPS.Latitude,
                                    Longitude = latestGPS.Longitude,
                                    // Store DateTime, NOT string
                                    ArrivalTime = parsedArrivalTime,
                                    gpsstatus = latestGPS.status,
                                    BoatStatus = boatStatus,
                                    PostingDate = boat.CreatedAt,
                                    CellularSignalStrength = cellularStatus,
                                    SatelliteSignalStrength = satelliteStatus,
                                    isactive = boat.IsActive,
                                });
                            }
                        }
                    }

                    // The role-8 list is returned without de-duplication or sorting.
                    return resultList;
                }
                else
                {
                    // Only a fleet with Status 1 matching the user's FleetID is used.
                    var fleet = _fleetModel
                            .Find(a => a.FleetID == user.FleetID && a.Status == 1)
                            .FirstOrDefault();

                    // This exit returns null, while the other early exits return an empty list, so
                    // callers must handle both.
                    if (fleet == null)
                        return null; // fleet not found or not active

                    // Parse BoatIDs from user.BoatID (comma separated)
                    var boatIds = (user.BoatID ?? "")
                                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Select(x => x.Trim())
                                    .ToList();

                    // Fetch active boat info for those IDs
                    var boatList = _boatModel
                        .Find(b => boatIds.Contains(b.BoatID)
                                   && b.IsActive == true)
                        .ToList();

                    // Active relations for the fleet supply each boat's group, display order and
                    // TimelineMode.
                    var boatrelation = _boatrelation
                        .Find(a => a.FleetID == fleet.FleetID && a.Status == 1)
                        .ToList();

                    // A fleet with no active relations yields an empty list.
                    if (boatrelation == null || !boatrelation.Any())
                        return resultList;


                    // Map boatId -> boatRelation for quick lookup
                    var boatRelationMap = boatrelation.ToDictionary(b => b.BoatID, b => b);
                    // boatRelationMap is built with ToDictionary, which throws if two active
                    // relations share a BoatID. Boats are visited in the order of the user's
                    // stored list.
                    foreach (var boatId in boatIds)
                    {
                        // Find matching boat from boatList
                        var boat = boatList.FirstOrDefault(b => b.BoatID == boatId && b.IsActive);
                        // Ids from the user's list with no active boat record are skipped.
                        if (boat == null)
                            continue; // skip if boat not found or inactive

                        // Fetch owner details based on boat.OwnerId
                        var owner = _usersCollection
                                    .Find(owner => owner.UserId == boat.OwnerId && owner.IsActive == true)
                                    .FirstOrDefault();

                        // A boat whose owner is missing or inactive is skipped entirely, including
                        // its timeline entries.
                        if (owner == null)
                            continue; // skip if owner not found

                        // Stays empty when the fleet has no Port, which sends the boat down the
                        // no-timeline branch.
                        List<TimelineSavedData> timelinesavedData = new List<TimelineSavedData>();
                        if (fleet.Port != null)
                        {
                            // A boat with no relation in this fleet, or no TimelineMode, has no
                            // saved timeline.
                            var matchedRelation = boatRelationMap.ContainsKey(boatId) ? boatRelationMap[boatId] : null;
                            // TimelineMode is a comma list of group ids. Example: "2, 7" gives
                            // ["2","7"], and those ids select the saved timelines below.
                            var groupIds = matchedRelation?.TimelineMode?
                                .Split(',')
                                .Select(x => x.Trim())
                                .ToList() ?? new List<string>();

                            // Timelines must be saved by this user for this fleet and have a
                            // selection mode. GroupId is compared as text.
                            timelinesavedData = _TimelineSave
                                .Find(u => u.SavedSelectionMode != null
                                        && u.fleetId == fleet.FleetID
                                        && u.savedBy == user.UserId
                                        && groupIds.Contains(u.GroupId.ToString()))
                                .ToList();

                        }

                        // With no saved timeline, one fleet entry is built from the latest fix and
                        // the relation's group and display order.
                        if (!timelinesavedData.Any() || timelinesavedData == null)
                        {
                            // Fetch latest active GPS
                            var latestGPS = _GetLatestActiveGPS(boat.BoatID);

                            // Without an active fix this branch adds nothing, but the boat can
                            // still appear through the steps below.
                            if (latestGPS != null)
                            {
                                // ReceivedTime is turned into text and back through ParseUtc.
                                var parsedArrivalTime = ParseUtc(latestGPS.ReceivedTime.ToString());

                                var boatStatus = "Disable";
                                var cellularStatus = "Disable";
                                var satelliteStatus = "Disable";

                                var statusInfo = GetBoatStatusInfo(boat.BoatID);
                                if (!string.IsNullOrWhiteSpace(statusInfo.BoatStatus))
                                    boatStatus = statusInfo.BoatStatus;
                                if (!string.IsNullOrWhiteSpace(statusInfo.CellularStatus))
                                    cellularStatus = statusInfo.CellularStatus;
                                // Unlike the role-8 path, satellite status is copied directly;
                                // GetBoatStatusInfo never returns it as null.
                                satelliteStatus = statusInfo.SatelliteStatus;

                                // FleetID comes from int.Parse, which throws on a non-numeric
                                // fleet id and sends control to the catch below.
                                resultList.Add(new BoatWithOwnerDto
                                {
                                    BoatID = boat.BoatID,
                                    BoatName = boat.BoatName,
                                    Organization = "",
                                    Setting = "1",
                                    OwnerId = owner.UserId,
                                    Group = boatRelationMap.ContainsKey(boatId) ? boatRelationMap[boatId].GroupID : "0",
                                    Latitude = latestGPS.Latitude,
                                    Longitude = latestGPS.Longitude,
                                    MAC = boat.DeviceID,
                                    ArrivalTime = parsedArrivalTime,
                                    gpsstatus = latestGPS.status,
                                    BoatStatus = boatStatus,
                                    PostingDate = boat.CreatedAt,
                                    CellularSignalStrength = cellularStatus,
                                    SatelliteSignalStrength = satelliteStatus,
                                    Port = fleet?.Port ?? "",
                                    FleetID = fleet != null && fleet?.FleetID != null ? int.Parse(fleet.FleetID) : 0,
                                    FleetName = fleet.FleetName != null ? fleet.FleetName : "",
                                    displayOrder = boatRelationMap.ContainsKey(boatId) ? boatRelationMap[boatId].DisplayOrder : 0,
                                    isactive = boat.IsActive
                                });
                            }
                        }

                        //Current Position
                        var latestGPS2 = _GetLatestActiveGPS(boat.BoatID);

                        // A current-position entry is added for every boat with an active fix,
                        // whether or not a timeline entry was also added, so one boat can have
                        // several entries until the de-duplication at the end.
                        if (latestGPS2 != null)
                        {
                            // This re-queries the same fix as the branch above, and it is
                            // converted the same way.
                            var parsedArrivalTime = ParseUtc(latestGPS2.ReceivedTime.ToString());

                            var boatStatus = "Disable";
                            var cellularStatus = "Disable";
                            var satelliteStatus = "Disable";

                            // Each entry calls GetBoatStatusInfo again, so one boat can cost
                            // several status lookups.
                            var statusInfo = GetBoatStatusInfo(boat.BoatID);
                            if (!string.IsNullOrWhiteSpace(statusInfo.BoatStatus))
                                boatStatus = statusInfo.BoatStatus;
                            if (!string.IsNullOrWhiteSpace(statusInfo.CellularStatus))
                                cellularStatus = statusInfo.CellularStatus;
                            satelliteStatus = statusInfo.SatelliteStatus;

                            // The fields match the no-timeline entry, so either can survive the
                            // de-duplication below.
                            resultList.Add(new BoatWithOwnerDto
                            {
                                BoatID = boat.BoatID,
                                BoatName = boat.BoatName,
                                Organization = "",
                                Setting = "1",
                                OwnerId = owner.UserId,
                                Group = boatRelationMap.ContainsKey(boatId) ? boatRelationMap[boatId].GroupID : "0",
                                Latitude = latestGPS2.Latitude,
                                Longitude = latestGPS2.Longitude,
                                MAC = boat.DeviceID,
                                ArrivalTime = parsedArrivalTime,
                                gpsstatus = latestGPS2.status,
                                BoatStatus = boatStatus,
                                PostingDate = boat.CreatedAt,
                                CellularSignalStrength = cellularStatus,
                                SatelliteSignalStrength = satelliteStatus,
                                Port = fleet?.Port ?? "",
                                FleetID = fleet != null && fleet?.FleetID != null ? int.Parse(fleet.FleetID) : 0,
                                FleetName = fleet.FleetName != null ? fleet.FleetName : "",
                                displayOrder = boatRelationMap.ContainsKey(boatId) ? boatRelationMap[boatId].DisplayOrder : 0,
                                isactive = boat.IsActive
                            });
                        }

                        // One entry is added per matching saved timeline, using that timeline's
                        // port, fleet and alert flag.
                        foreach (var item in timelinesavedData)
                        {
                            // BoatsInfo is expected to hold JSON text with an object keyed by boat
                            // id; JsonDocument.Parse throws on anything else.
                            var boatsInfo = item.BoatsInfo.ToString();
                            string fleetBoat = null;
                            string groupid = null;

                            // The using block disposes the document; values are copied out as
                            // strings first, so they stay valid afterwards.
                            using (JsonDocument doc = JsonDocument.Parse(boatsInfo))
                            {
                                var root = doc.RootElement;
                                // When the boat id is absent, fleetBoat and groupid stay null,
                                // giving Group "0" and displayOrder 0.
                                if (root.TryGetProperty(boatId, out var boatInfo))
                                {
                                    // ToString gives a string value without its quotes and a
                                    // number as written.
                                    fleetBoat = boatInfo.GetProperty("groupId").ToString(); ;
                                    // fleetBoat receives "groupId" and groupid receives
                                    // "position". GetProperty throws if either property is
                                    // missing.
                                    groupid = boatInfo.GetProperty("position").ToString();
                                }
                            }
                            // Parse ArrivalTime (keep as DateTime!)
                            DateTime parsedArrivalTime = DateTime.TryParse(latestGPS2?.ReceivedTime.ToString(), out var parsedTime)
                                ? parsedTime
                                : DateTime.MinValue;

                            // The latest fix is shared from latestGPS2. When it is null,
                            // coordinates and gpsstatus are null and ArrivalTime falls back to
                            // DateTime.MinValue.
                            var boatStatus = "Disable";
                            var cellularStatus = "Disable";
                            var satelliteStatus = "Disable";

                            // Use GetBoatStatusInfo to fetch latest details from device/SOS/calculated time
                            var statusInfo = GetBoatStatusInfo(boatId);
                            // The same blank-means-Disable rule as the entries above.
                            if (!string.IsNullOrWhiteSpace(statusInfo.BoatStatus))
                                boatStatus = statusInfo.BoatStatus;
                            if (!string.IsNullOrWhiteSpace(statusInfo.CellularStatus))
                                cellularStatus = statusInfo.CellularStatus;
                            satelliteStatus = statusInfo.SatelliteStatus;

                            // BoatAlert "Yes" overrides the status with "Alert". FleetID uses
                            // int.Parse on the timeline's fleetId, which throws if that value is
                            // not numeric.
                            resultList.Add(new BoatWithOwnerDto
                            {
                                BoatID = boat.BoatID,
                                BoatName = boat.BoatName,
                                Organization = "",
                                Setting = "1",
                                OwnerId = owner.UserId,
                                Group = fleetBoat ?? "0",
                                Latitude = latestGPS2?.Latitude,
                                Longitude = latestGPS2?.Longitude,
                                // Store DateTime, NOT string
                                ArrivalTime = parsedArrivalTime,
                                gpsstatus = latestGPS2?.status,
                                MAC = boat.DeviceID,
                                BoatStatus = item.BoatAlert == "Yes" ? "Alert" : boatStatus,
                                PostingDate = boat.CreatedAt,
                                CellularSignalStrength = cellularStatus,
                                SatelliteSignalStrength = satelliteStatus,
                                Port = item.portName ?? "",
                                FleetID = int.Parse(item.fleetId),
                                FleetName = item.fleetName != null ? item.fleetName : "",
                                displayOrder = int.TryParse(groupid, out int result) ? result : 0,
                                isactive = boat.IsActive == true
                            });
                        }
                    }

                    // Keeps one entry per boat, the one with the latest ArrivalTime.
                    // OrderByDescending is stable and GroupBy keeps encounter order, so on equal
                    // times the entry added first wins. The survivors are then sorted newest
                    // first.
                    resultList = resultList
                    .OrderByDescending(b => b.ArrivalTime)
                    .GroupBy(b => b.BoatID)
                    .Select(g => g.First())
                    .OrderByDescending(b => b.ArrivalTime)
                    .ToList();

                    // Each boat appears at most once, newest ArrivalTime first.
                    return resultList;
                }
            }
            catch (Exception ex)
            {
                // The message is logged and the exception rethrown.
                Console.WriteLine($"Error GetallBoatlistByUserID: {ex.Message}");
                throw;
            }
        }
    }
}
