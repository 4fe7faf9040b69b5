/*
 * Request and response shapes for user verification, user edits, group assignment and agent
 * summaries. AssignGroupRequest names one group along with lists of user and region IDs to link to
 * it. GroupRequest summarizes a group by its region and agent counts. Agentdata bundles user
 * contacts with per-region boat counts.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Models
{
    public class VerificationRequest
    {
        public string EmailId { get; set; }
        public string Phone { get; set; }
        public string Username { get; set; }
    }

    public class EditUserResponse
    {
        public UserModels UpdatedUser { get; set; }
        /// <summary>
        /// Sent back beside the updated user record as plain text.
        /// </summary>
        public string Otp { get; set; }
    }
    public class AssignGroupRequest
    {
        public string GroupId { get; set; }
        public string Groupname { get; set; } 
        /// <summary>
        /// Neither list has a default, so either is null when a request leaves it out.
        /// </summary>
        public List<string> UserIds { get; set; }
        public List<string> RegionIds { get; set; }
    }
    public class GroupRequest
    {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int RegionCount { get; set; }
        public int AgentCount { get; set; }
    }
    public class Userdata
    {
        public string UserName { get; set; }
        public string Contact { get; set; }
    }
    public class Regiondata
    {
        public string RegionName { get; set; }
        public string RegionID { get; set; }
        public int BoatCount { get; set; }
    }
    public class Agentdata
    {
        public List<Userdata> Userdatas { get; set; }
        public List<Regiondata> Regiondatas { get; set; }
    }

}
