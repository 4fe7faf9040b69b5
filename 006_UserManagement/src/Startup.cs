/*
 * Configures the web application: it binds the MongoDB settings, registers the MongoDB client and
 * connection as singletons and the domain services as scoped, and sets up Hangfire with in-memory
 * storage and an allow-all CORS policy. It then builds the request pipeline, which serves wwwroot
 * and an UploadedImages folder and routes to the controllers and the Hangfire dashboard. Finally
 * it schedules two recurring background jobs. ConfigureServices runs before Configure, so
 * everything Configure resolves must already be registered.
 */
using BoatRepository.Service;
using DeviceRepository.Service;
using Hangfire;
using Hangfire.MemoryStorage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using Models;
using MongoDBContext;
using System;
using System.IO;
using System.Linq;
using UserRepository.Service;

namespace UserManagement
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }
        
        public IConfiguration Configuration { get; }
        
        public void ConfigureServices(IServiceCollection services)
        {    
            // The DSM_DORSAVEL configuration section supplies DSMDbSetting, including the
            // ConnectionString that both MongoDB singletons read.
            var section = Configuration.GetSection("DSM_DORSAVEL");
          
            // Configure MongoDB settings
            services.Configure<DSMDbSetting>(section);

            // Register IMongoClient
            services.AddSingleton<IMongoClient>(sp =>
            {
                var settings = sp.GetRequiredService<IOptions<DSMDbSetting>>().Value;
                // A single MongoClient is shared for the life of the app; the driver pools
                // connections inside it.
                return new MongoClient(settings.ConnectionString);
            });

            // Register MongoDbConnection
            services.AddSingleton(sp =>
            {
                var mongoClient = sp.GetRequiredService<IMongoClient>();
                // MongoDbConnection is built from the same bound ConnectionString, so both
                // singletons point at the same server.
                var settings = sp.GetRequiredService<IOptions<DSMDbSetting>>().Value;
                return new MongoDbConnection(settings.ConnectionString);
            });

            // Register the UserService with its interface
            services.AddScoped<IUserService, UserService>();
            // Scoped services get one instance per request, and each can depend on the singleton
            // MongoDbConnection.
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IBoatService, BoatService>();
            services.AddScoped<IDeviceService, DeviceService>();

            // Register WeatherService with HttpClient
            services.AddHttpClient<IWeatherService, WeatherService>();

            // Configure Hangfire with in-memory storage
            services.AddHangfire(config => config.UseMemoryStorage());
            // Job data lives in memory, so queued jobs and run history are lost on restart; the
            // recurring schedules are registered again in Configure at each start.
            services.AddHangfireServer();
            // Configure CORS
            services.AddCors(options =>
            {
                // This policy allows any origin, method and header; it applies once UseCors
                // selects it by name.
                options.AddPolicy("AllowAll", builder =>
                    builder.AllowAnyOrigin()
                           .AllowAnyMethod()
                           .AllowAnyHeader());
            });
            // Register controllers
            services.AddControllers();
        }

        /// <summary>
        /// The order of the middleware matters: CORS must sit between UseRouting and UseEndpoints
        /// to apply to endpoints. After the pipeline is built, two recurring Hangfire jobs are
        /// registered: a daily subscription check and a weather sync that runs at minute 0 of every
        /// second hour. AddOrUpdate keys each job by its id, so a restart replaces the schedule
        /// instead of adding a duplicate.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IConfiguration config)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseHttpsRedirection();

            // Serve static files from wwwroot directory
            app.UseStaticFiles();

            // The folder is created when missing because PhysicalFileProvider needs an existing
            // root directory.
            string uploadPath = Path.Combine(Directory.GetCurrentDirectory(), "UploadedImages");
            if (!Directory.Exists(uploadPath))
            {
                Directory.CreateDirectory(uploadPath);
            }
            // Files in that folder are served under the /UploadedImages URL path, separately from
            // wwwroot.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(uploadPath),
                RequestPath = "/UploadedImages"
            });
            app.UseRouting();

            // Apply CORS policy
            app.UseCors("AllowAll");

            app.UseAuthorization();

            // Define API endpoints
            app.UseEndpoints(endpoints =>
            {
                // The root path answers with a fixed text, which can serve as a liveness check.
                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync("Hello World!");
                });

                endpoints.MapControllers();
                // The Hangfire dashboard is mapped at its default /hangfire path.
                endpoints.MapHangfireDashboard();
            });

            // Schedule recurring jobs
            var recurringJobManager = app.ApplicationServices.GetRequiredService<IRecurringJobManager>();

            // Schedule daily subscription check job
            recurringJobManager.AddOrUpdate<NotificationService>(
                "daily-subscription-check",
                x => x.CheckSubscriptionsForAllUsers(),
                Cron.Daily);

            // Schedule weather data sync job every 2 hours
            recurringJobManager.AddOrUpdate<IWeatherService>(
                "weather-sync-2hours",
                x => x.SyncWeatherForAllBoatsAsync(default),
                "0 */2 * * *"); // Runs every 2 hours
        }
    }
}
