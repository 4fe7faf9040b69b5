/*
 * Declares the boat weather operations: a bulk sync across all boats, per-boat weather reads,
 * per-user boat lists, and inserting weather messages either directly or as averages. Every member
 * returns a Task, and the sync and both inserts take an optional CancellationToken that defaults
 * to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using Models;
using System.Net.Http;
using System.Text.Json;
using FirebaseAdmin.Messaging;

namespace UserRepository.Service
{
    public interface IWeatherService
    {
        public Task SyncWeatherForAllBoatsAsync(CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// This method and GetWeatherDatabyBoatID have the same parameter and return type, so
        /// callers can tell them apart only by name.
        /// </summary>
        public Task<BoatWeather> GetWeatheryBoatID(string boatId);
        public Task<List<InsertMessageResponse>> InsertWeathermessage(string boatID, CancellationToken cancellationToken = default(CancellationToken));
        public Task<List<WeatherBoat>> GetallWeatherBoatlistByUserID(string UserID);
        public Task<BoatWeather> GetWeatherDatabyBoatID(string boatId);
        public Task <List<InsertMessageResponse>>InsertAverageWeathermessage(string boatID, CancellationToken cancellationToken = default(CancellationToken));
    }


}
