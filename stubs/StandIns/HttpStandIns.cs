// Stand-ins for two HTTP services: the SMS gateway that UserService.SMSSend calls (GET /sms with
// the message and the number; each SMS is recorded and printed) and the StormGlass point-weather
// API that WeatherService calls (GET /v2/weather/point; every hourly value is computed from the
// position and the hour asked for).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIns
{
    public sealed class HttpStandIns : IAsyncDisposable
    {
        private readonly WebApplication _app;

        public ConcurrentQueue<(string Number, string Message)> SentSms { get; } = new ConcurrentQueue<(string, string)>();

        public HttpStandIns(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            _app = builder.Build();
            _app.MapGet("/sms", (string message, string number) =>
            {
                SentSms.Enqueue((number, message));
                Console.WriteLine($"[sms stand-in] to {number}: {message}");
                return Results.Ok("sent");
            });
            _app.MapGet("/v2/weather/point", (HttpRequest request, double lat, double lng, string @params, long start, long end) =>
            {
                // Any non-empty Authorization header is accepted; the real API checks the key.
                if (string.IsNullOrEmpty(request.Headers.Authorization))
                    return Results.StatusCode(403);
                var names = @params.Split(',', StringSplitOptions.RemoveEmptyEntries);
                var hours = new List<Dictionary<string, object>>();
                for (long t = start - start % 3600; t <= end; t += 3600)
                {
                    var hour = new Dictionary<string, object> { ["time"] = DateTimeOffset.FromUnixTimeSeconds(t).ToString("yyyy-MM-ddTHH:mm:sszzz") };
                    foreach (var name in names)
                        hour[name] = new Dictionary<string, double> { ["sg"] = Math.Round(Compute(name, lat, lng, t), 2) };
                    hours.Add(hour);
                }
                return Results.Json(new { hours });
            });
        }

        /// <summary>
        /// A smooth, repeatable value for one reading at one place and hour.
        /// </summary>
        public static double Compute(string name, double lat, double lng, long unixSeconds)
        {
            double h = unixSeconds / 3600.0, day = 2 * Math.PI * ((h % 24) - 9) / 24, wave = Math.Sin(lat * 0.7 + lng * 0.3 + h / 6);
            switch (name)
            {
                case "airTemperature": return 31 - 0.35 * Math.Abs(lat) + 4 * Math.Sin(day) + 0.02 * lng;
                case "waterTemperature": return 29 - 0.3 * Math.Abs(lat) + 0.6 * Math.Sin(day / 2);
                case "pressure": return 1010 + 6 * Math.Sin(lat * 0.2 + h / 12) + 0.05 * Math.Abs(lat);
                case "humidity": return 70 + 20 * Math.Sin(lng * 0.1 + h / 8);
                case "windSpeed": return 6 + 4 * wave;
                case "windDirection": return ((lng * 7 + lat * 3 + h * 15) % 360 + 360) % 360;
                case "cloudCover": return 50 + 45 * Math.Sin(lat * 0.3 - h / 5);
                case "precipitation": return Math.Max(0, 2 * Math.Sin(lng * 0.5 + h / 4));
                case "waveHeight": return 0.8 + 0.5 * (1 + wave);
                default: return 0;
            }
        }

        public Task StartAsync() => _app.StartAsync();

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
