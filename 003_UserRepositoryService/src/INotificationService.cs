/*
 * Declares the notification operations: records are read, counted, edited and removed by user ID,
 * and some calls are narrowed further by receiver ID, device serial number, status or notification
 * type. Only Notificationdata is asynchronous; it takes a received-message record and returns a
 * Task.
 */
using System;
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
    public interface INotificationService
    {
        public bool DeleteNotification(string UserID);
        public List<NotificationData> EditNotification(string UserID, string Status, string notificationtype);
        public List<TableReceivedMessage> UpdateNotificationStatusbyID(string UserID, string ReceiverID, string DeviceSerailNo);
        /// <summary>
        /// Returns a list of plain Object, so callers must cast each entry to the type they expect.
        /// </summary>
        public List<Object> GetNotificationsbyuserId(string UserID, string notificationType);
        public List<NotificationData> GetNotificationsCount(string UserID);
        public Task Notificationdata(TableReceivedMessage receivedMessageData);
        public NotificationCounts GetAllNotificationsCount(string UserID);
        public TableReceivedMessage DeleteSOSNotification(string RecieverID, string DeviceSerialNo,string UserID);
    }
}
