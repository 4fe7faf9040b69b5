/*
 * Maps a weather station document with short stored field names to status, GPS, update time and
 * nested string weather readings.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Models
{
    public class WST
    {
        /// <summary>
        /// Renaming a property leaves the stored name as given here.
        /// </summary>
        [BsonElement("Wst")]
        public string Status { get; set; }
        [BsonElement("Wtp")]
        public string GPS { get; set; }
        [BsonElement("Wdt")]
        public string LastUpdatedTime { get; set; }
        [BsonElement("Wda")]
        public WeatherStationData WeatherData { get; set; }
    }
    public class WeatherStationData
    {
       public string WindSpeed { get; set; }
    public string WindDirection { get; set; }
    public string Humidity { get; set; }
    public string Temperature { get; set; }
    public string Rainfall { get; set; }

}

}
