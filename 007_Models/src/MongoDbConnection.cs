/*
 * Opens a MongoClient from one connection string and exposes a typed handle to each back-end
 * collection, each as a get-only property set once in the constructor. The database name comes
 * from the path part of the same string, so the string must name a database. Each handle ties a
 * model class to a fixed collection name, and that name decides where data is read and written.
 */
using Models;
using MongoDB.Driver;

namespace MongoDBContext
{
    /// <summary>
    /// The back end's collections; the database is the one the connection string names.
    /// </summary>
    public class MongoDbConnection
    {
        /// <summary>
        /// The MongoClient constructor does no blocking I/O; the connection is made on the first
        /// operation. Getting a collection handle does not create the collection; MongoDB creates
        /// it on the first insert.
        /// </summary>
        public MongoDbConnection(string connectionString)
        {
            // The string is parsed twice: once by MongoClient to connect and once by MongoUrl to
            // take the database name.
            var database = new MongoClient(connectionString).GetDatabase(MongoUrl.Create(connectionString).DatabaseName);
            // Only the string argument decides which collection is used. Renaming a property is
            // harmless, but changing a string points the handle at another collection, and the old
            // data stays where it was.
            _usersCollection = database.GetCollection<UserModels>("Users");
            boatmodel = database.GetCollection<BoatModel>("Boats");
            Countries = database.GetCollection<Country>("Countries");
            States = database.GetCollection<State>("States");
            Ports = database.GetCollection<Port>("Ports");
            Groups = database.GetCollection<Group>("Groups");
            roles = database.GetCollection<Role>("Roles");
            EmailConfig = database.GetCollection<EmailConfiguration>("EmailConfiguration");
            deviceData = database.GetCollection<DeviceData>("DeviceData");
            KeepAlivedata = database.GetCollection<KeepAliveData>("KeepAliveData");
            // Property names do not always echo the collection: sosNotification reads
            // ReceivedMessages, RegionBoat reads RegionBoatHistory and TimelineSave reads
            // TimelineSaved.
            sosNotification = database.GetCollection<TableReceivedMessage>("ReceivedMessages");
            Alertdata = database.GetCollection<AlertEventData>("Alerts");
            Eventdata = database.GetCollection<EventData>("Events");
            Subscriptiondata = database.GetCollection<SubscriptionModel>("Subscriptions");
            NotificationData = database.GetCollection<NotificationData>("Notifications");
            OutgoingMessages = database.GetCollection<OutgoingmessageData>("OutgoingMessages");
            forwardMessageData = database.GetCollection<ForwardMessageData>("ForwardMessages");
            RegionBoat = database.GetCollection<RegionBoatModel>("RegionBoatHistory");
            Fleets = database.GetCollection<FleetModel>("Fleets");
            BoatRelations = database.GetCollection<BoatRelation>("BoatRelations");
            TimelineSave = database.GetCollection<TimelineSavedData>("TimelineSaved");
            BoatWeather = database.GetCollection<BoatWeather>("BoatWeather");
        }

        /// <summary>
        /// Each new MongoDbConnection builds its own MongoClient and connection pool, so sharing
        /// one instance keeps a single pool.
        /// </summary>
        public IMongoCollection<UserModels> _usersCollection { get; }
        public IMongoCollection<BoatModel> boatmodel { get; }
        public IMongoCollection<Country> Countries { get; }
        public IMongoCollection<State> States { get; }
        public IMongoCollection<Port> Ports { get; }
        public IMongoCollection<Group> Groups { get; }
        public IMongoCollection<Role> roles { get; }
        public IMongoCollection<EmailConfiguration> EmailConfig { get; }
        public IMongoCollection<DeviceData> deviceData { get; }
        public IMongoCollection<KeepAliveData> KeepAlivedata { get; }
        public IMongoCollection<TableReceivedMessage> sosNotification { get; }
        public IMongoCollection<AlertEventData> Alertdata { get; }
        public IMongoCollection<EventData> Eventdata { get; }
        public IMongoCollection<SubscriptionModel> Subscriptiondata { get; }
        public IMongoCollection<NotificationData> NotificationData { get; }
        public IMongoCollection<OutgoingmessageData> OutgoingMessages { get; }
        public IMongoCollection<ForwardMessageData> forwardMessageData { get; }
        public IMongoCollection<RegionBoatModel> RegionBoat { get; }
        public IMongoCollection<FleetModel> Fleets { get; }
        public IMongoCollection<BoatRelation> BoatRelations { get; }
        public IMongoCollection<TimelineSavedData> TimelineSave { get; }
        public IMongoCollection<BoatWeather> BoatWeather { get; }
    }
}
