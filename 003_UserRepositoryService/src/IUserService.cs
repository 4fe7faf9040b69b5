/*
 * Declares the user service operations: login and account upkeep, password reset and OTP checks,
 * groups with their agents and regions, boat and port lookups, subscriptions, dashboard counts and
 * push notifications. Members returning Task or Task<T> are awaited by callers, and the rest
 * return directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Models;
using FirebaseAdmin;
using Google.Apis.Auth.OAuth2;
using FirebaseAdmin.Messaging;
using System.Security.Cryptography;



using System.Net.Mail;
using Microsoft.IdentityModel.Protocols;
using MongoDB.Bson.IO;
using System.Text.Json;
using DeviceRepository.Service;

namespace UserRepository.Service
{
    public interface IUserService
    {
        /// <summary>
        /// The result is typed only as object, so the caller has to check its runtime type before
        /// using it.
        /// </summary>
        public Task<object> UserLogin(string Mobileno, string Password, string MobileKey, bool OtpStatus);
        public Task<UserModels> InsertUser(UserModels user);
        public Task<EditUserResponse> EditUser(UserModels userModel, string UserId, string updatedUserid);
        public List<UserModels> GetAllUsers();
        public void DeleteUser(string UserId);
        public UserModels GetUserById(string UserId);

        public BoatCount GetBoatCount(string UserId);

        /// <summary>
        /// The new password is passed twice along with an OTP, and the bool result tells callers
        /// only whether the reset succeeded, not why it was refused.
        /// </summary>
        public bool PasswordReset(string MobileNO, string NewPassword, string ConfirmNewPassword, string Otp);
        public Task<ResponseDTO> GetUserForget(string mobileNO);
        public Task<string> VerificationDetails(string Email, string Phone, string Username);
        public List<Group> GetAllGroup();
        public AssignGroupRequest GetGroupById(string GroupID);
        public Group EditGroup(Group Group, string groupID);
        public void DeleteGroup(string groupID);
        public Task<Group> InsertGroup(Group group);

        /// <summary>
        /// Both the user ID list and the region ID list for one group are supplied in a single
        /// call.
        /// </summary>
        public Task AssignAgentsAndRegions(string groupId, List<string> selectedUserIds, List<string> selectedRegionIds);

        public Task<List<GroupRequest>> GetCounts();

        public Task<List<Port>> GetPortsForActiveBoatRegions();

        public Task<UserModels> EditAgent(UserModels userModel, string userId, string updatedUserId);

        public Task<UserModels> UpdateUser(UserModels userModel);

        public List<Group> getGroupdetails(string userID);

        public Task<Agentdata> GetGroupCounts(string GroupID);

        public List<BoatWithOwnerDto> getBoatbyRegion(string regionID);

        public Task<UserModels> UserEdit(UserModels userModel, string userId);

        public Task<List<Port>> GetRegionsforAgentID(string UserID);

        public SubscriptionModel GetSubscriptionById(string BoatID);

        /// <summary>
        /// Targets a single device by its mobile key, with a title, a body and a string-to-string
        /// data payload.
        /// </summary>
        public Task SendNotification(string mobileKey, string title, string body, Dictionary<string, string> _data);

        /// <summary>
        /// Bulk counterpart of SendNotification: one body and one data map are sent for a whole
        /// list of BulkNotification entries, and there is no title argument.
        /// </summary>
        public Task _SendNotification(List<BulkNotification> tokens, string body, Dictionary<string, string> data);

        public Task<string> UpdateDetailsOTP(string Contact, string Username);
        public void LogoutUser(string UserId);
        /// <summary>
        /// Counts are built for one user under a filter passed as free text, so the accepted values
        /// are not fixed by this signature.
        /// </summary>
        public Dashboardcounts Dashbaorddata(string UserId, string filter);
    }
}
