/*
 * Declares the boat operations that other services rely on: registering, editing and deleting
 * boats, listing them by owner, user, agent or region, reading status, GPS position and
 * subscription data, and updating a subscription. Many listing methods share the same string
 * parameter and result type, so each name has to be matched to the one a caller actually needs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Models;

namespace BoatRepository.Service
{
    public interface IBoatService
    {
        Task<string> InsertBoatAsync(BoatModel boatModel);
        List<BoatWithOwnerDto> GetAllBoats();
        BoatWithOwnerDto GetBoatById(string BoatID);
        Task<BoatModel> EditBoat(BoatModel boatModel, string boatId, string updatedUserId);
        void DeleteBoat(string BoatId);
        bool DeleteBoatFromUser(string boatId, string userId);
        List<BoatWithOwnerDto> GetBoatByOwnerId(string OwnerID);
        List<BoatWithOwnerDto> GetAllBoatsbyOwnerID(string OwnerID);
        List<BoatWithOwnerDto> GetBoatByUserId(string UserID);
        List<BoatWithOwnerDto> GetBoatByUser(string UserID);
        /// <summary>
        /// WeatherService builds its per-user weather list from the boats this returns, matching
        /// them to stored weather by BoatID.
        /// </summary>
        Task<List<BoatWithOwnerDto>> GetallBoatByUserID(string UserID);
        Task<List<BoatWithOwnerDto>> _GetallBoatByUserID(string UserID);
        Task<List<BoatWithOwnerDto>> GetAllBoatByUserID(string UserID);
        List<BoatWithOwnerDto> GetBoatdataByUserID(string UserID);
        Task<List<BoatWithOwnerDto>> GetallBoatlistByUserID(string UserID);
        List<BoatWithOwnerDto> GetBoatByAgentID(string AgentID);
        List<BoatWithOwnerDto> GetBoatdataByRegions(string regionID, string status);
        BoatWithOwner GetBoatlist(string BoatID);
        BoatStatusInfo GetBoatStatus(string boatId);
        /// <summary>
        /// WeatherService parses this entry's Latitude and Longitude as invariant-culture numbers
        /// and makes no weather request when the entry is null or either value does not parse.
        /// </summary>
        GPSEntry GetLatestActiveGPS(string boatId);
        List<SubscriptionDetails> GetSubscriptionDetails(string UserID);
        SubscriptionModel GetSubscriptionPlan(string BoatID);
        Task<SubscriptionModel> UpdateSubscriptiondetails(string subscriptionID, SubscriptionModel subscriptionModel);
    }
}
