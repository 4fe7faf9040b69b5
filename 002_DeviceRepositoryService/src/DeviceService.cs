/*
 * Produces numeric IDs that grow with time, and also declares the contract of the device data
 * service. SequenceGenerator packs milliseconds since its custom epoch, a node number and a
 * per-millisecond counter into one long. nextId is its single entry point and keeps lastTimeStamp
 * and sequence between calls. IDeviceService only lists keepalive, device, alert, event, message,
 * SOS-export, room and weather operations.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Models;
using MongoDB.Driver;
using MongoDB.Bson.Serialization.Conventions;
using System.Collections.Generic;

namespace DeviceRepository.Service
{
    public class SequenceGenerator
    {
        private const int UNUSED_BITS = 1;
        private const int EPOCH_BITS = 41;
        private const int NODE_ID_BITS = 10;
        private const int SEQUENCE_BITS = 11;

        /// <summary>
        /// These are the largest values the field widths allow: 1023 for node IDs and 2047 for the
        /// per-millisecond counter, which also serves as the wrap mask.
        /// </summary>
        private static int maxNodeId = (int)(Math.Pow(2, NODE_ID_BITS) - 1);
        private static int maxSequence = (int)(Math.Pow(2, SEQUENCE_BITS) - 1);

        // Custom Epoch (January 1, 2015 Midnight UTC = 2015-01-01T00:00:00Z)
        private static long CUSTOM_EPOCH = 1420070400000L;

        /// <summary>
        /// Kept per generator, with its sequence, so the instance lock guards all of its state.
        /// </summary>
        private long lastTimeStamp = -1L;

        private int nodeId;
        private long sequence;

        /// <summary>
        /// Accepts node IDs 0 through 1023; anything else throws before the instance exists.
        /// </summary>
        public SequenceGenerator(int nodeId)
        {
            if (nodeId < 0 || nodeId > maxNodeId)
            {
                throw new Exception("Out of node range");
            }
            this.nodeId = nodeId;
        }

        /// <summary>
        /// Synchronized locks the instance, so concurrent calls on one generator can't hand out the
        /// same timestamp and sequence pair.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public long nextId()
        {
            long currTimeStamp = timeStamp();

            // A clock that steps backwards could repeat IDs already issued, so the call fails
            // instead.
            if (currTimeStamp < lastTimeStamp)
            {
                throw new Exception("Invalid system clock");
            }

            if (currTimeStamp == lastTimeStamp)
            {
                // After 2047 IDs in one millisecond the mask wraps the counter to 0, and the call
                // spins until the clock advances.
                sequence = (sequence + 1) & maxSequence;
                if (sequence == 0)
                {
                    currTimeStamp = waitNextMillis(currTimeStamp);
                }
            }
            else
            {
                sequence = 0;
            }

            lastTimeStamp = currTimeStamp;

            // The timestamp sits above the 21 lower bits. For example, timestamp 1000, node 3 and
            // sequence 5 give 1000<<21 | 3<<11 | 5 = 2097158149.
            long id = currTimeStamp << (NODE_ID_BITS + SEQUENCE_BITS) | (long)(nodeId << SEQUENCE_BITS) | sequence;

            return id;
        }

        // Get current timestamp in milliseconds, adjust for the custom epoch.
        private long timeStamp()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds - CUSTOM_EPOCH;
        }

        // Block and wait till next millisecond
        private long waitNextMillis(long currenTimeStamp)
        {
            // Busy-waits, polling the clock without sleeping.
            while (currenTimeStamp == lastTimeStamp)
            {
                currenTimeStamp = timeStamp();
            }
            return currenTimeStamp;
        }
    }
    public interface IDeviceService
    {
        //Keepalive
        Task<KeepAliveData> InsertKeepAlivedata(KeepAliveData keepAliveData);
        KeepAliveData updateKeepalivedata(KeepAliveData keepAliveData, String mac);

        KeepAliveData GetKeepAliveDatabyMac(string mac);
        //Device
        Task<DeviceData> Insertdevicedata(DeviceData deviceData);
        Task<DeviceData> Updatedevicedata(DeviceData deviceData);
        Task<List<AlertEventData>> GetAlertsByUserID(string UserID);
        Task<List<EventData>> GetEventsByUserID(string UserID);
        object GetRoomData(string BoatID, string RoomValue);

        Task<List<ForwardMessageData>> Insertforwardmessage(List<string> DeviceserialNO, string MessageType);

        Task<IncomingOutgoing> GetIncomingOutgoingMessages(string userId);

        Task<IncomingOutgoing> GetSOSMessagesbyBoatID(string BoatID, string UserID);

        Task<List<ExportSOSDatas>> ExportSOSDatas(string userId, string boatID, DateTime? fromDate, DateTime? toDate);

        RoomStatus GetRoomStatus(string BoatID);

        //dataService
        WST GetWeatherFromKeepAlive(string boatId);

    }
}
