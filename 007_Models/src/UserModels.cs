/*
 * User, owner, password-reset and bulk-notification shapes used by the API and, for UserModels,
 * stored in MongoDB.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Text.Json.Serialization;

namespace Models
{
    public class UserModels
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string Contact { get; set; }
        public string EmailId { get; set; }
        public string Password { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmNewPassword { get; set; }
        /// <summary>The code last sent by SMS for a password reset; never sent to a client.</summary>
        [JsonIgnore]
        public string Otp { get; set; }
        public string Aadharno { get; set; }
        public string PermitID { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string Region { get; set; }
        public string RoleId { get; set; }
        public string Role { get; set; }
        public string BoatID { get; set; }
        /// <summary>
        /// A null list is left out of the stored document rather than written as BSON null; reading
        /// a document without the element leaves the property null.
        /// </summary>
        [BsonIgnoreIfNull]
        public List<string> OwnerID { get; set; }
        [BsonIgnoreIfNull]
        public List<string> GroupIds { get; set; }
        /// <summary>
        /// Without BsonIgnoreIfNull, a null list here is stored as an explicit BSON null element.
        /// </summary>
        public List<UserBoatConfig> BoatConfigurations { get; set; }
        public string Configuration { get; set; }
        public string FleetID { get; set; }
        /// <summary>
        /// Booleans stay false when their element is missing from a stored document.
        /// </summary>
        public bool VisibleBoatsforChart { get; set; }
        public string MobileKey { get; set; }
        public string Image { get; set; }
        public bool Flag { get; set; }
        public bool IsActive { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
    }

    /// <summary>
    /// UserID is cased differently from UserModels.UserId, so mapping between the two needs the
    /// names matched by hand.
    /// </summary>
    public class OwnerDto
    {
        public string UserID { get; set; }
        public string Username { get; set; }
        public string Contact { get; set; }
        public string Aadharno { get; set; }
        public string RoleId { get; set; }
    }

    /// <summary>
    /// Carries the phone number, the new password twice and the code, but nothing here compares
    /// them.
    /// </summary>
    public class ResetPassword
    {
        public string MobileNo { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmNewPassword { get; set; }
        public string Otp { get; set; }
    }

    public class BulkNotification
    {
        public string MobileKey { get; set; }
        public string RoleId { get; set; }
        public string Title { get; set; }
    }
}
