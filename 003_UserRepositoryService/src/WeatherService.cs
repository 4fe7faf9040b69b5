/*
 * Fetches hourly forecasts for the boats' latest GPS positions from the configured weather API,
 * keeps one BoatWeather document per boat, and turns stored weather into device messages.
 * FetchWeatherAsync is the one method that calls the API and writes weather; the scheduled sync,
 * the on-demand lookup and both message builders reach it. The message builders reuse stored
 * weather only when it was updated on the current UTC date, otherwise they fetch again. Messages
 * are queued through DeviceService.QueueMessageAsync, so they share its identifier sequence and
 * its forward and outgoing collections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using BoatRepository.Service;
using DeviceRepository.Service;
using Microsoft.Extensions.Configuration;
using Models;
using MongoDB.Driver;
using MongoDBContext;

namespace UserRepository.Service
{
    /// <summary>
    /// Weather for the boats from the StormGlass point API ("sg" source), stored per boat and
    /// sent to the boats' devices as '$'-separated messages.
    /// </summary>
    public class WeatherService : IWeatherService
    {
        /// <summary>
        /// Each quantity named here is read per hour in FetchWeatherAsync; one the response leaves
        /// out is stored as 0.
        /// </summary>
        private const string Params = "airTemperature,pressure,humidity,windSpeed,windDirection,cloudCover,precipitation,waveHeight,waterTemperature";

        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        private readonly IBoatService _boatService;
        private readonly IMongoCollection<BoatModel> _boatModel;
        private readonly IMongoCollection<UserModels> _usersCollection;
        private readonly IMongoCollection<BoatWeather> _boatWeather;
        private readonly IMongoCollection<ForwardMessageData> _forwardMessages;
        private readonly IMongoCollection<OutgoingmessageData> _outgoingMessages;
        private readonly Log Log = new Log();

        public WeatherService(HttpClient httpClient, MongoDbConnection mongoDbConnection, IConfiguration configuration, IBoatService boatService)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _boatService = boatService;
            _boatModel = mongoDbConnection.boatmodel;
            _usersCollection = mongoDbConnection._usersCollection;
            _boatWeather = mongoDbConnection.BoatWeather;
            _forwardMessages = mongoDbConnection.forwardMessageData;
            _outgoingMessages = mongoDbConnection.OutgoingMessages;
        }

        /// <summary>
        /// The boat list is loaded outside the try, so a failure or cancellation there propagates.
        /// Inside the loop every exception, cancellation included, is logged per boat and the loop
        /// moves on. A boat without a usable position returns null from the fetch and is not
        /// logged.
        /// </summary>
        public async Task SyncWeatherForAllBoatsAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var boats = await _boatModel.Find(b => b.IsActive == true).ToListAsync(cancellationToken);
            foreach (var boat in boats)
            {
                try
                {
                    await FetchWeatherAsync(boat, cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.writelog($"Weather sync failed for {boat.BoatID}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Fetches and stores the weather of one boat now; null when the boat or its position is
        /// unknown.
        /// </summary>
        public async Task<BoatWeather> GetWeatheryBoatID(string boatId)
        {
            // Always calls the API, with no reuse of stored weather; an unknown or inactive boat
            // gives null, and API errors propagate to the caller.
            var boat = await _boatModel.Find(b => b.BoatID == boatId && b.IsActive == true).FirstOrDefaultAsync();
            return boat == null ? null : await FetchWeatherAsync(boat, CancellationToken.None);
        }

        public async Task<BoatWeather> GetWeatherDatabyBoatID(string boatId)
        {
            // Returns the stored document as is, however old, or null when the boat has none.
            return await _boatWeather.Find(w => w.BoatID == boatId).FirstOrDefaultAsync();
        }

        public async Task<List<WeatherBoat>> GetallWeatherBoatlistByUserID(string UserID)
        {
            // Boats with no stored weather are left out. The BoatName lookup always finds a boat
            // because the ids come from the same list.
            var boats = await _boatService.GetallBoatByUserID(UserID);
            var ids = boats.Select(b => b.BoatID).ToList();
            var weather = await _boatWeather.Find(w => ids.Contains(w.BoatID)).ToListAsync();
            return weather.Select(w => new WeatherBoat
            {
                BoatId = w.BoatID,
                BoatName = boats.First(b => b.BoatID == w.BoatID).BoatName,
                Latitude = w.Weather.Latitude,
                Longitude = w.Weather.Longitude,
                UpdatedOn = w.UpdatedOn
            }).ToList();
        }

        /// <summary>
        /// The weather of the coming hour for the boat's device:
        /// yyyyMMddHH$air temperature$pressure$humidity$wind speed$wind direction$cloud cover$precipitation$wave height.
        /// </summary>
        public async Task<List<InsertMessageResponse>> InsertWeathermessage(string boatID, CancellationToken cancellationToken = default(CancellationToken))
        {
            var (boat, weather) = await GetTodaysWeatherAsync(boatID);
            // Takes the first hour, in stored order, that starts no earlier than one hour ago: at
            // 10:20 UTC the cutoff is 09:20, so 09:00 is skipped and 10:00 chosen. Stored times
            // end in Z and AdjustToUniversal keeps them in UTC for the comparison.
            var hour = weather?.Weather?.Hourly?
                .Where(h => DateTime.Parse(h.Time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) >= DateTime.UtcNow.AddHours(-1))
                .FirstOrDefault();
            // No boat, no weather or no remaining hour gives an empty list and queues nothing.
            if (hour == null)
                return new List<InsertMessageResponse>();
            // Format rounds to one decimal with half-to-even rounding and a '.' separator, so
            // 28.46 becomes "28.5" and 0.25 becomes "0.2".
            var message = string.Join("$", DateTime.Parse(hour.Time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToString("yyyyMMddHH"),
                Format(hour.AirTemperature), Format(hour.Pressure), Format(hour.Humidity), Format(hour.WindSpeed),
                Format(hour.WindDirection), Format(hour.CloudCover), Format(hour.Precipitation), Format(hour.WaveHeight));
            // The built text goes out as the device's custom message, with "Weather" as its type
            // and alert text.
            return await QueueAsync(boat, message, "Weather");
        }

        /// <summary>
        /// Today's averages for the boat's device, queued for its next keep-alive:
        /// yyyyMMdd$water temperature$pressure$humidity$wind speed$wind minimum$wind maximum$wind direction$cloud cover$precipitation.
        /// </summary>
        public async Task<List<InsertMessageResponse>> InsertAverageWeathermessage(string boatID, CancellationToken cancellationToken = default(CancellationToken))
        {
            var (boat, weather) = await GetTodaysWeatherAsync(boatID);
            // Uses the first date group, in response order, from the stored forecast.
            var day = weather?.Weather?.Forecast?.FirstOrDefault();
            if (day == null)
                return new List<InsertMessageResponse>();
            // The date is stored as dd-MM-yyyy and re-written as yyyyMMdd; AirPressure is already
            // a whole number, and the other values are cut from two decimals to one.
            var message = string.Join("$", DateTime.ParseExact(day.Date, "dd-MM-yyyy", CultureInfo.InvariantCulture).ToString("yyyyMMdd"),
                Format(day.waterTemperature), day.AirPressure.ToString(CultureInfo.InvariantCulture), Format(day.Humidity),
                Format(day.WindSpeed), Format(day.WindSpeedMin), Format(day.WindSpeedMax), Format(day.WindDirection),
                Format(day.CloudCover), Format(day.Precipitation));
            return await QueueAsync(boat, message, "AverageWeather");
        }

        private static string Format(double value) => Math.Round(value, 1).ToString(CultureInfo.InvariantCulture);

        private async Task<(BoatModel, BoatWeather)> GetTodaysWeatherAsync(string boatID)
        {
            var boat = await _boatModel.Find(b => b.BoatID == boatID && b.IsActive == true).FirstOrDefaultAsync();
            if (boat == null)
                return (null, null);
            var weather = await GetWeatherDatabyBoatID(boatID);
            // Stored weather is reused only when UpdatedOn parses and falls on today's UTC date;
            // otherwise it is fetched again, and a fetch that returns null replaces the stored
            // weather with null.
            if (weather == null || !DateTime.TryParse(weather.UpdatedOn, out var updatedOn) || updatedOn.Date != DateTime.UtcNow.Date)
                weather = await FetchWeatherAsync(boat, CancellationToken.None);
            return (boat, weather);
        }

        private async Task<List<InsertMessageResponse>> QueueAsync(BoatModel boat, string message, string messageType)
        {
            var owner = await _usersCollection.Find(u => u.UserId == boat.OwnerId).FirstOrDefaultAsync();
            // The message is passed as the custom message, and its type also serves as the alert
            // text.
            var queued = await DeviceService.QueueMessageAsync(_forwardMessages, _outgoingMessages, boat, owner, message, messageType, messageType);
            return new List<InsertMessageResponse> { queued };
        }

        private async Task<BoatWeather> FetchWeatherAsync(BoatModel boat, CancellationToken cancellationToken)
        {
            // No GPS entry or an unparsable coordinate returns null before any request, leaving
            // the stored weather unchanged.
            var gps = _boatService.GetLatestActiveGPS(boat.BoatID);
            if (!double.TryParse(gps?.Latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) ||
                !double.TryParse(gps?.Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                return null;

            // The window runs from today's UTC midnight for three days, sent as Unix seconds;
            // DateTime.UtcNow.Date keeps its UTC kind, so the offset is zero.
            var start = DateTime.UtcNow.Date;
            var url = $"{_configuration["Weather:BaseUrl"]}?lat={latitude.ToString(CultureInfo.InvariantCulture)}" +
                      $"&lng={longitude.ToString(CultureInfo.InvariantCulture)}&params={Params}" +
                      $"&start={new DateTimeOffset(start).ToUnixTimeSeconds()}&end={new DateTimeOffset(start.AddDays(3)).ToUnixTimeSeconds()}&source=sg";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The key is sent as the raw Authorization value; TryAddWithoutValidation skips the
            // header-format check.
            request.Headers.TryAddWithoutValidation("Authorization", _configuration["Weather:ApiKey"]);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws here, before anything is stored.
            response.EnsureSuccessStatusCode();
            // A null body or missing hours yields an empty list, which still gets stored, leaving
            // Hourly and Forecast empty so neither message builder finds data.
            var hours = (await response.Content.ReadFromJsonAsync<StormGlassResponse>(cancellationToken))?.Hours ?? new List<StormGlassHour>();

            // Hourly values missing from the response become 0, indistinguishable from a real
            // zero. Forecast groups hours by UTC date; averages are rounded to two decimals,
            // pressure to a whole number, and the wind minimum and maximum stay unrounded. Missing
            // hours count as 0 in the averages: wind speeds 3.1, 4.2 and 5.0 average 4.1, but 20,
            // 22 and one missing value average 14.
            var weather = new BoatWeather
            {
                BoatID = boat.BoatID,
                UpdatedOn = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                Weather = new BoatWeatherPacket
                {
                    BoatId = boat.BoatID,
                    Latitude = latitude,
                    Longitude = longitude,
                    WeatherDate = start.ToString("dd-MM-yyyy"),
                    Hourly = hours.Select(h => new HourlyWeather
                    {
                        Time = h.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        AirTemperature = h.AirTemperature?.Value ?? 0,
                        Pressure = h.pressure?.Value ?? 0,
                        Humidity = h.Humidity?.Value ?? 0,
                        WindSpeed = h.WindSpeed?.Value ?? 0,
                        WindDirection = h.WindDirection?.Value ?? 0,
                        CloudCover = h.CloudCover?.Value ?? 0,
                        Precipitation = h.Precipitation?.Value ?? 0,
                        WaveHeight = h.WaveHeight?.Value ?? 0
                    }).ToList(),
                    Forecast = hours.GroupBy(h => h.Time.ToUniversalTime().Date).Select(day => new ForecastAverage
                    {
                        Date = day.Key.ToString("dd-MM-yyyy"),
                        waterTemperature = Math.Round(day.Average(h => h.WaterTemperature?.Value ?? 0), 2),
                        AirPressure = (int)Math.Round(day.Average(h => h.pressure?.Value ?? 0)),
                        Humidity = Math.Round(day.Average(h => h.Humidity?.Value ?? 0), 2),
                        WindSpeed = Math.Round(day.Average(h => h.WindSpeed?.Value ?? 0), 2),
                        WindSpeedMin = day.Min(h => h.WindSpeed?.Value ?? 0),
                        WindSpeedMax = day.Max(h => h.WindSpeed?.Value ?? 0),
                        WindDirection = Math.Round(day.Average(h => h.WindDirection?.Value ?? 0), 2),
                        CloudCover = Math.Round(day.Average(h => h.CloudCover?.Value ?? 0), 2),
                        Precipitation = Math.Round(day.Average(h => h.Precipitation?.Value ?? 0), 2)
                    }).ToList()
                }
            };
            // Fields are set rather than the document replaced, so the stored _id stays (one is made on the first upsert).
            await _boatWeather.UpdateOneAsync(w => w.BoatID == boat.BoatID, Builders<BoatWeather>.Update.Set(w => w.UpdatedOn, weather.UpdatedOn).Set(w => w.Weather, weather.Weather),
                new UpdateOptions { IsUpsert = true }, cancellationToken);
            // Returns the object built here, not a fresh read of the stored document.
            return weather;
        }
    }
}
