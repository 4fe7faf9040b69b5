/*
 * Builds the list of active boats a user may see, each with its owner, port name, status and
 * latest GPS fix. It first refreshes the user's subscription status, then loads active users and
 * all ports into memory. It picks boats by the user's role and comma-separated boat list, and
 * joins each boat against those lists. It relies on the class fields _usersCollection, _ports and
 * _boatModel, and on the helpers GetBoatStatusInfo and GetLatestActiveGPS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BoatRepository.IService;
using MongoDB.Bson;
using MongoDB.Driver;
using Models;
using MongoDBContext;



namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {
        /// <summary>
        /// Returns an empty list when the user is not an active user, or has no boat IDs and a role
        /// other than "2". The subscription refresh runs before these checks, so it happens even
        /// then.
        /// </summary>
        public async Task<List<BoatWithOwnerDto>> GetBoatByUserId(string UserID)
        {
            try
            {
                // Subscription check
                await UpdateSubscriptionStatus(UserID);

                // Only active users are loaded, so an inactive login user is treated as unknown,
                // and an inactive owner gives null OwnerName and OwnerContact. Holding both lists
                // in memory keeps the per-boat lookups below off the database.
                var users = _usersCollection.Find(a => a.IsActive == true).ToList();
                var ports = _ports.Find(p => true).ToList();
                var loginUser = users.FirstOrDefault(u => u.UserId == UserID);
                if (loginUser == null)
                {
                    return new List<BoatWithOwnerDto>();
                }

                List<BoatModel> boats;

                // Role "2" with no assigned boats sees every active boat. A user with boat IDs
                // sees only those boats, whatever the role.
                if (string.IsNullOrEmpty(loginUser.BoatID) && loginUser.RoleId == "2")
                {
                    boats = _boatModel.Find(a => a.IsActive == true).ToList();
                }
                else if (!string.IsNullOrEmpty(loginUser.BoatID))
                {
                    // Example: " B1, ,B2" becomes ["B1","B2"]; blanks left by stray commas are
                    // dropped.
                    var boatIds = loginUser.BoatID
                        .Split(',')
                        .Select(b => b.Trim())
                        .Where(b => !string.IsNullOrEmpty(b))
                        .ToList();

                    // IDs that match no active boat are skipped without error.
                    boats = _boatModel.Find(boat => boatIds.Contains(boat.BoatID) && boat.IsActive == true).ToList();
                }
                else
                {
                    return new List<BoatWithOwnerDto>();
                }

                var result = new List<BoatWithOwnerDto>();

                foreach (var boat in boats)
                {
                    var owner = users.FirstOrDefault(u => u.UserId == boat.OwnerId);
                    // Region holds a port ID, and Portname stays null when no port matches it.
                    var Portname = ports.FirstOrDefault(p => p.PortId == boat.Region)?.PortName;

                    var info = GetBoatStatusInfo(boat.BoatID);
                    var status = info.BoatStatus;
                    var cellularStatus = info.CellularStatus;
                    var satelliteStatus = info.SatelliteStatus;

                    var gps = GetLatestActiveGPS(boat.BoatID);
                    // A missing fix or coordinate falls back to the string "0.0", while GpsTime
                    // stays null when there is no fix.
                    var lat = gps?.Latitude?.ToString() ?? "0.0";
                    var lon = gps?.Longitude?.ToString() ?? "0.0";
                    string gpsTime = gps?.ReceivedTime.ToString("yyyy-MM-dd HH:mm:ss");

                    result.Add(new BoatWithOwnerDto
                    {
                        BoatName = boat.BoatName,
                        RegistrationNo = boat.RegistrationNo,
                        PermitID = boat.PermitID,
                        BoatID = boat.BoatID,
                        State = boat.State,
                        Country = boat.Country,
                        RegionID = boat.Region,
                        Region = Portname,
                        DeviceID = boat.DeviceID,
                        OwnerId = boat.OwnerId,
                        IsActive = boat.IsActive,
                        CreatedBy = boat.CreatedBy,
                        CreatedDate = boat.CreatedDate,
                        UpdatedBy = boat.UpdatedBy,
                        UpdatedDate = boat.UpdatedDate,
                        SubscriptionStatus = boat.SubscriptionStatus,
                        DeviceSerialNo = boat.DeviceSerialNo,
                        BoatStatus = status,
                        CellularStatus = cellularStatus,
                        SatelliteStatus = satelliteStatus,
                        Latitude = lat,
                        Longitude = lon,
                        GpsTime = gpsTime,
                        BoatImage = boat.BoatImage,
                        OwnerName = owner?.Username,
                        OwnerContact = owner?.Contact,
                    });
                }

                return result;
            }
            catch (Exception ex)
            {
                // The error is logged to the console and rethrown with its original stack trace,
                // so callers still see the failure.
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
    }
}
