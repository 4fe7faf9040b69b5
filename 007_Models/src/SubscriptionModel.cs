/*
 * Records a boat's subscription and its payment: subscription and transaction IDs and statuses,
 * amount, purchase date and validity. Every field besides the key is a string, so amounts and
 * dates are held as text with no parsing here. The ObjectId key is hidden from JSON.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Text.Json.Serialization;

namespace Models
{
    public class SubscriptionModel
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public ObjectId Id { get; set; }
        public string SubscriptionID { get; set; }
        public string BoatID { get; set; }
        public string PaymentStatus { get; set; }
        public string SubscriptionStatus { get; set; }
        public string SubscriptionAmount { get; set; }
        public string PurchaseDate { get; set; }
        public string Validity { get; set; }
        public string TransactionID { get; set; }
        public string TransactionStatus { get; set; }
        public string TransactionDate { get; set; }
    }
}
