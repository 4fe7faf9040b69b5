/*
 * Exposes HTTP endpoints that accept incoming notification data and that delete, update, list and
 * count notifications for a user, all through INotificationService. Endpoints keyed by user id
 * check that the id is present and is a positive decimal integer before any service call. Update
 * results are returned as a Status flag with a message. Incoming data is handed to the service
 * without awaiting it. The two MongoDB collections and IUserService are captured from the injected
 * objects when the controller is built; the actions shown call only the notification service.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Models;
using MongoDBContext;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UserRepository.Service;
using MongoDB.Bson;

namespace UserManagement.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class NotificationController : ControllerBase
    {
        private readonly IMongoCollection<SubscriptionModel> _SubscriptionModel;
        private readonly IMongoCollection<NotificationData> _notificationData;
        private readonly IUserService _userService;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// A new Log is created with each controller, so one exists per request.
        /// </summary>
        Log Log = new Log();
        public NotificationController(MongoDbConnection mongoDbConnection, IUserService userService, INotificationService notificationService)
        {
            _SubscriptionModel = mongoDbConnection.Subscriptiondata;
            _userService = userService;
            _notificationService = notificationService;
            _notificationData = mongoDbConnection.NotificationData;
        }

        /// <summary>
        /// This is the intake point: a TableReceivedMessage posted here is passed to the
        /// notification service for processing.
        /// </summary>
        [HttpPost("Notificationservice")]
        public IActionResult GetNotificationdatafromservice([FromBody] TableReceivedMessage tableReceivedMessage)
        {
            try
            {
                Log.writelog("Notificationservice - Received request to process notification data.");
                // Validate ModelState
                if (!ModelState.IsValid)
                {
                    // An invalid model is always reported as a missing userKey, whichever field
                    // actually failed.
                    Log.writelog("Notificationservice - userKey is required.");
                    return BadRequest("userKey is required.");
                }
                // Dispatch the notification processing (fire-and-forget)
                _ = _notificationService.Notificationdata(tableReceivedMessage);
                // The task from Notificationdata is discarded, so this log line and the 200 are
                // produced without waiting for processing; an exception thrown after that task's
                // first await never reaches the catch below.
                Log.writelog("Notificationservice - Notification data processed successfully.");
                return Ok();
            }
            catch (Exception ex)
            {
                Log.writelog("Notificationservice - Error processing notification data: " + ex.Message);
                Console.WriteLine("Error DeleteUser: " + ex.Message);
                // The exception is logged and written to the console, then rethrown so that the
                // pipeline produces the error response.
                throw;
            }
        }

        [HttpPost("DeleteNotification")]
        public ActionResult DeleteNotification(string UserID)
        {
            try
            {
                // Validate UserID
                if (string.IsNullOrWhiteSpace(UserID))
                {
                    Log.writelog("DeleteNotification - userKey is required.");
                    return BadRequest("userKey is required.");
                }
                // The pattern accepts only positive decimal integers with no leading zero: "42"
                // passes, while "0", "042", "-5" and "a1" are rejected.
                if (!Regex.IsMatch(UserID, "^[1-9][0-9]*$"))
                {
                    Log.writelog($"GetNotificationsbyuserId - Invalid boatId format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // Call the service method
                bool deletresult = _notificationService.DeleteNotification(UserID);

                // Both outcomes return 200, and Status tells whether anything was deleted.
                if (deletresult)
                {
                    return Ok(new {Status=true,Message= "Notifications deleted successfully." });
                }
                else
                {
                    return Ok(new { Status = false, Message = "No Active notification found." });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteUser: " + ex.Message);
              
                // Nothing is logged through Log here; the message goes only to the console before
                // the exception propagates.
                throw;
            }
        }

        [HttpPost("UpdateNotificationStatus")]
        public ActionResult UpdateNotificationStatus(string UserID, string status, string notificationtype)
        {
            try
            {
                // Validate UserID
                if (string.IsNullOrWhiteSpace(UserID))
                {
                    Log.writelog("DeleteNotification - userKey is required.");
                    return BadRequest("userKey is required.");
                }
                // This is the same positive-integer rule as in DeleteNotification, so "7" passes
                // and "07" fails.
                if (!Regex.IsMatch(UserID, "^[1-9][0-9]*$"))
                {
                    Log.writelog($"GetNotificationsbyuserId - Invalid boatId format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // status and notificationtype are passed through without checks, so their meaning
                // and validation rest with the service.
                var Updatenotification = _notificationService.EditNotification(UserID, status, notificationtype);

                // A null or empty result means nothing was updated, and the caller gets 200 with
                // Status false.
                if (Updatenotification != null && Updatenotification.Count > 0)
                {
                    // Only the ids are returned: three updated notifications give a message of "3
                    // - Updated Successfully" and a list of three NotificationID values.
                    var Id = Updatenotification.Select(a => a.NotificationID).ToList();
                    return Ok(new
                    {
                        Status = true,
                        Message = $"{Updatenotification.Count} - Updated Successfully",
                        NotificationId = Id
                    });
                }
                else
                {
                    return Ok(new {Status=false, Message= $"{UserID} - Notification not found or inactive." });
                }

           

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteUser: " + ex.Message);
                
                throw;
            }
        }

        [HttpPost("UpdateNotificationStatusbyID")]
        public ActionResult UpdateNotificationStatusbyID(string UserID, string ReceiverID, string DeviceSerailNo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserID))
                {
                    Log.writelog("UpdateNotificationStatusbyID - UserId is required.");
                    return BadRequest("UserId is required.");
                }

                if (!Regex.IsMatch(UserID, "^[1-9][0-9]*$"))
                {
                    Log.writelog($"UpdateNotificationStatusbyID - Invalid boatId format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // ReceiverID and DeviceSerailNo are not validated here; only UserID is checked.
                var Updatenotification = _notificationService.UpdateNotificationStatusbyID(UserID, ReceiverID, DeviceSerailNo);

                if (Updatenotification != null && Updatenotification.Count > 0)
                {
                    // The service's items are returned as they are under NotificationId, with no
                    // projection to ids as in UpdateNotificationStatus.
                    var Id = Updatenotification.ToList();
                    return Ok(new
                    {
                        Status = true,
                        Message = $"{Updatenotification.Count} - Updated Successfully",
                        NotificationId = Id
                    });
                }
                else
                {
                    // The not-found message names the ReceiverID, not the UserID.
                    return Ok(new { Status = false, Message = $"{ReceiverID} - Notification not found or inactive." });
                }



            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteUser: " + ex.Message);

                throw;
            }
        }
        [HttpGet("GetNotificationsbyuserId")]
        public IActionResult GetNotificationsbyuserId(string UserId, string notificationType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Log.writelog("GetNotificationsbyuserId - UserId is required.");
                    return BadRequest("UserId is required.");
                }

                if (!Regex.IsMatch(UserId, "^[1-9][0-9]*$"))
                {
                    Log.writelog($"GetNotificationsbyuserId - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // notificationType is passed unchecked, and the service's result is serialized
                // directly as the response body.
                var alerts = _notificationService.GetNotificationsbyuserId(UserId, notificationType);
                return Ok(alerts);
            }
            catch (Exception)
            {
                // The exception is not logged; the caller gets a 500 with a fixed message.
                return StatusCode(500, new { Message = "An error occurred while fetching alerts." });
            }
        }

        [HttpGet("GetNotificationsCount")]
        public IActionResult GetNotificationsCount(string UserId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Log.writelog("GetNotificationsbyuserId - UserId is required.");
                    return BadRequest("UserId is required.");
                }

                if (!Regex.IsMatch(UserId, "^[1-9][0-9]*$"))
                {
                    Log.writelog($"GetNotificationsbyuserId - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // Despite the variable name, this holds the count result from
                // GetAllNotificationsCount, which is returned as is.
                var alerts = _notificationService.GetAllNotificationsCount(UserId);
                return Ok(alerts);
            }
            catch (Exception ex)
            {
                // This log includes the UserId and the stack trace as well as the message.
                Log.writelog($"GetNotificationsCount - Error occurred while fetching notification count. UserId: {UserId}, Error: {ex.Message}, StackTrace: {ex.StackTrace}");
                return StatusCode(500, new { Message = "An error occurred while fetching alerts." });
            }
        }

        [HttpPost("DeleteSOSNotification")]
        public ActionResult DeleteSOSNotification(string RecieverID, string DeviceSerialNo, string UserID)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserID))
                {
                    Log.writelog("DeleteSOSNotification - UserId is required.");
                    return BadRequest("UserId is required.");
                }

                if (!Regex.IsMatch(UserID, "^[1-9][0-9]*$"))
                {
                    Log.writelog($"DeleteSOSNotification - Invalid UserID format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // Only null is rejected, so an empty RecieverID reaches the service;
                // DeviceSerialNo is not checked at all.
                if (RecieverID == null)
                {
                    Log.writelog("DeleteSOSNotification - RecieverID is required.");
                    return BadRequest("RecieverID is required.");
                }

                // Whatever the service returns is sent back with 200, so success or failure must
                // be read from that object.
                var Clearnotification = _notificationService.DeleteSOSNotification(RecieverID, DeviceSerialNo, UserID);
                return Ok(Clearnotification);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteUser: " + ex.Message);

                throw;
            }
        }
    }
}
