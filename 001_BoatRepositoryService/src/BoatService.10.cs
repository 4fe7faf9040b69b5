/*
 * Returns the active boats a user may see, each with its latest GPS position and live status. The
 * user's subscription status is refreshed first, then the active user record is read. Boats are
 * selected by the user's comma-separated BoatID list and, for role "4", by ownership. Owner and
 * port lookups run concurrently before each boat is mapped to a DTO, and any error is logged to
 * the console and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Models;
using MongoDB.Driver;
using MongoDB.Bson;

namespace BoatRepository.Service
{
  public partial class BoatService : IBoatService
  {
    async Task<List<BoatWithOwnerDto>> IBoatService.GetAllBoatByUserID(string UserID)
    {
      try
      {
        await UpdateSubscriptionStatus(UserID);
		    var users = await _usersCollection
		    .Find(u => u.UserId == UserID && u.IsActive)
            .FirstOrDefaultAsync();

        if (users == null)
          return new List<BoatWithOwnerDto>();

        // A null RoleId yields an empty list; " 1, 4,," becomes ["1","4"].
        var roleIds = users.RoleId?
      .Split(',')
      .Select(r => r.Trim())
      .Where(r => !string.IsNullOrEmpty(r))
      .ToList() ?? new List<string>();

        // ✅ Build condition list
        var orFilters = new List<FilterDefinition<BoatModel>>();

        var boatIds = new List<string>();

        // ✅ Handle BoatID safely
        if (!string.IsNullOrEmpty(users.BoatID))
        {
          boatIds = users.BoatID
                         .Split(',')
                         .Select(b => b.Trim())
                         .Where(b => !string.IsNullOrEmpty(b))
                         .ToList();
          // Only entries that survive trimming and the empty-check go into the In clause.
          orFilters.Add(Builders<BoatModel>.Filter.In(b => b.BoatID, boatIds));
        }

        if (roleIds.Contains("4"))
          orFilters.Add(Builders<BoatModel>.Filter.Eq(b => b.OwnerId, UserID));

        // Without listed boats or role "4" there is no condition to OR, so the boat query is
        // skipped.
        if (!orFilters.Any())
          return new List<BoatWithOwnerDto>();

        // A boat must be active and match any OR clause, e.g. BoatID list "B1,B2" plus role "4"
        // returns active B1, B2 or boats owned by the user.
        var filter = Builders<BoatModel>.Filter.And(
                    Builders<BoatModel>.Filter.Eq(b => b.IsActive, true),
                    Builders<BoatModel>.Filter.Or(orFilters)
                );

        // ✅ Fetch boats
        var boats = await _boatModel.Find(filter).ToListAsync();

        if (!boats.Any())
          return new List<BoatWithOwnerDto>();

        // ✅ Preload lookups
        var ownerIds = boats.Select(b => b.OwnerId).Distinct().ToList();
        var regionIds = boats.Select(b => b.Region).Distinct().ToList();

        var ownersTask = _usersCollection
            .Find(u => ownerIds.Contains(u.UserId))
            .ToListAsync();

        var portsTask = _ports
            .Find(p => regionIds.Contains(p.PortId))
            .ToListAsync();

        // Reading Result afterwards does not block, since both tasks have completed.
        await Task.WhenAll(ownersTask, portsTask);

        // ToDictionary throws if two returned records share a UserId, and likewise for PortId
        // below.
        var owners = ownersTask.Result
            .ToDictionary(o => o.UserId, o => o);

        var ports = portsTask.Result
            .ToDictionary(p => p.PortId, p => p.PortName);

        // ✅ Proper dictionary with fallback
        var userBoatConfigs = users.BoatConfigurations?
            .Where(c => !string.IsNullOrEmpty(c.BoatID))
            .GroupBy(c => c.BoatID)
            .ToDictionary(g => g.Key, g => g.First().Configuration) ?? new Dictionary<string, string>();

        // ✅ Parallel enrichment
        var tasks = boats.Select(async boat =>
        {
          var gps = GetLatestActiveGPS(boat.BoatID);

          // With no GPS record, coordinates default to "0.0" and GpsTime stays null.
          string lat = gps?.Latitude?.ToString() ?? "0.0";
          string lon = gps?.Longitude?.ToString() ?? "0.0";
          string gpsTime = gps?.ReceivedTime.ToString("yyyy-MM-dd HH:mm:ss");

          var status = GetBoatStatus(boat.BoatID);

          return new BoatWithOwnerDto
          {
            BoatName = boat.BoatName,
            BoatID = boat.BoatID,
            Region = boat.Region,
            Latitude = lat,
            Longitude = lon,
            GpsTime = gpsTime,
            liveStatus = status?.liveStatus
          };
        });

        // WhenAll returns results in the same order as boats.
        var result = await Task.WhenAll(tasks);

        return result.ToList();
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error GetAllBoatByUserID: " + ex.Message);
        // A bare throw keeps the original stack trace.
        throw;
      }
    }
  }
}
