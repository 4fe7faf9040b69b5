/*
 * Weather types for boats. StormGlassResponse and StormGlassHour map a StormGlass JSON reply,
 * where each measurement is an object whose sg field holds the number. ForecastAverage holds daily
 * summaries. BoatWeatherPacket joins a boat's position with its hourly and forecast lists, and
 * BoatWeather stores one packet per boat in MongoDB with an update stamp. The other types describe
 * boat locations, outgoing device requests and GPS entries.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Models
{
    class WeatherModel
    {
    }
    // StormGlass response model
    public class StormGlassResponse
    {
        /// <summary>
        /// Maps the top-level hours array. A reply without it leaves Hours null.
        /// </summary>
        [JsonPropertyName("hours")]
        public List<StormGlassHour> Hours { get; set; }
    }

    public class StormGlassHour
    {
        /// <summary>
        /// System.Text.Json parses this straight into DateTime, so the time string must be in an
        /// ISO 8601 form it accepts.
        /// </summary>
        [JsonPropertyName("time")]
        public DateTime Time { get; set; }

        /// <summary>
        /// Each reading is a nested object, not a plain number. A missing key leaves the property
        /// null, so check it before reading Value.
        /// </summary>
        [JsonPropertyName("airTemperature")]
        public WeatherValue AirTemperature { get; set; }

        [JsonPropertyName("pressure")]
        public WeatherValue pressure { get; set; }

        [JsonPropertyName("humidity")]
        public WeatherValue Humidity { get; set; }

        [JsonPropertyName("windSpeed")]
        public WeatherValue WindSpeed { get; set; }

        [JsonPropertyName("windDirection")]
        public WeatherValue WindDirection { get; set; }

        [JsonPropertyName("cloudCover")]
        public WeatherValue CloudCover { get; set; }

        [JsonPropertyName("precipitation")]
        public WeatherValue Precipitation { get; set; }

        [JsonPropertyName("waveHeight")]
        public WeatherValue WaveHeight { get; set; }

        [JsonPropertyName("snow")]
        public WeatherValue Snow { get; set; }

        [JsonPropertyName("visibility")]
        public WeatherValue Visibility { get; set; }

        [JsonPropertyName("waterTemperature")]
        public WeatherValue WaterTemperature { get; set; }
    }

    public class WeatherValue
    {
        /// <summary>
        /// Nullable, so a reply that omits sg or sends null still deserializes without error.
        /// </summary>
        [JsonPropertyName("sg")]
        public double? StormGlass { get; set; } // SG value

        // return SG value if available, else 0
        public double Value
        {
            get
            {

                if (StormGlass != null && StormGlass.HasValue)
                    return StormGlass.Value;

                // A missing reading comes out as 0, so a real 0 and an absent value look the same
                // through Value. Read StormGlass directly to tell them apart.
                return 0;
            }
        }
    }

    // boatweather and forecast 

    public class ForecastAverage
    {
        /// <summary>
        /// Date is text rather than DateTime, so its format is whatever the code that fills it
        /// writes.
        /// </summary>
        public string Date { get; set; }
        public double waterTemperature { get; set; }
        /// <summary>
        /// Holds whole numbers only, unlike the double readings beside it.
        /// </summary>
        public int AirPressure { get; set; }
        public double Humidity { get; set; }
        public double WindSpeed { get; set; }
        public double WindSpeedMin { get; set; }
        public double WindSpeedMax { get; set; }
        public double WindDirection { get; set; }
        public double CloudCover { get; set; }
        public double Precipitation { get; set; }
        public string Status { get; set; }
    }

    public class BoatWeatherPacket
    {
        public string BoatId { get; set; } 
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string WeatherDate { get; set; }
        /// <summary>
        /// Hourly and Forecast have no defaults and are null until assigned.
        /// </summary>
        public List<HourlyWeather> Hourly { get; set; }
        public List<ForecastAverage> Forecast { get; set; }
    }

    public class WeatherBoat
    {
        public string BoatId { get; set; }
        public string BoatName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string UpdatedOn { get; set; }
    }

    public class BoatLocationInfo
    {
        public string BoatID { get; set; }
        public string BoatName { get; set; }
        /// <summary>
        /// Latitude and Longitude are nullable here, unlike WeatherBoat, so a boat with no known
        /// position can still be listed.
        /// </summary>
        public double? Latitude { get; set; }
        public string DeviceSerialNo { get; set; }
        public double? Longitude { get; set; }
    }

    public class BoatWeather
    {
        /// <summary>
        /// The string Id is stored as a BSON ObjectId and left out of JSON.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonIgnore]
        public string Id { get; set; }
        /// <summary>
        /// Defaults to empty rather than null.
        /// </summary>
        public string BoatID { get; set; } = string.Empty;
        public BoatWeatherPacket Weather { get; set; }
        public string UpdatedOn { get; set; }
    }

    public class PostOutgoingRequest
    {
        /// <summary>
        /// A list, so one request can name several device serial numbers for one boat and message
        /// type.
        /// </summary>
        public List<string> DeviceSerialNo { get; set; }
        public string Messagetype { get; set; }
        public string BoatID { get;  set; }
    }

    public class GPSEntry
    {
        public int SerialNo { get; set; }
        public string BoatID { get; set; }
        /// <summary>
        /// Coordinates are strings here, unlike the double fields in the other types, so they must
        /// be parsed before any numeric use.
        /// </summary>
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string status { get; set; }
        public DateTime ReceivedTime { get; set; }
        /// <summary>
        /// Kept as separate text, since ReceivedTime alone records no zone beyond its
        /// DateTime.Kind.
        /// </summary>
        public string TimeZone { get; set; }
        public string WeatherRequestedDate { get; set; }
    }
}
