// Stand-in for FirebaseAdmin (the push service is not rebuilt): only the members the back end
// calls. FirebaseMessaging records each message as one JSON line in the outbox file named by the
// PUSH_OUTBOX environment variable (default push-outbox.jsonl in the working directory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin
{
    public sealed class AppOptions
    {
        public GoogleCredential Credential { get; set; }
    }

    public sealed class FirebaseApp
    {
        public static FirebaseApp DefaultInstance { get; private set; }

        public static FirebaseApp Create(AppOptions options)
        {
            if (DefaultInstance != null)
                throw new ArgumentException("The default FirebaseApp already exists.");
            DefaultInstance = new FirebaseApp();
            return DefaultInstance;
        }
    }
}

namespace FirebaseAdmin.Messaging
{
    public enum Priority { High }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Body { get; set; }
    }

    public sealed class AndroidNotification
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Sound { get; set; }
        public string ChannelId { get; set; }
        public DateTime EventTimestamp { get; set; }
    }

    public sealed class AndroidConfig
    {
        public Priority? Priority { get; set; }
        public AndroidNotification Notification { get; set; }
    }

    public sealed class Aps
    {
        public string Sound { get; set; }
    }

    public sealed class ApnsConfig
    {
        public Aps Aps { get; set; }
    }

    public sealed class Message
    {
        public string Token { get; set; }
        public Notification Notification { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public AndroidConfig Android { get; set; }
        public ApnsConfig Apns { get; set; }
    }

    public sealed class SendResponse
    {
        public Exception Exception { get; internal set; }
        public bool IsSuccess => Exception == null;
    }

    public sealed class BatchResponse
    {
        public IReadOnlyList<SendResponse> Responses { get; internal set; }
        public int SuccessCount => Responses.Count(r => r.IsSuccess);
        public int FailureCount => Responses.Count - SuccessCount;
    }

    public sealed class FirebaseMessaging
    {
        private static readonly object OutboxLock = new object();

        public static FirebaseMessaging DefaultInstance =>
            FirebaseApp.DefaultInstance == null ? null : new FirebaseMessaging();

        /// <summary>
        /// Nothing is delivered: any non-empty token succeeds and the message is appended to the
        /// outbox, where the real service can reject a token. The cancellation token is ignored.
        /// </summary>
        public Task<string> SendAsync(Message message, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(message?.Token))
                throw new ArgumentException("Message must have a token.");
            var id = "projects/stand-in/messages/" + Guid.NewGuid().ToString("N");
            var line = JsonSerializer.Serialize(new
            {
                id,
                token = message.Token,
                title = message.Notification?.Title ?? message.Android?.Notification?.Title,
                body = message.Notification?.Body ?? message.Android?.Notification?.Body,
                data = message.Data
            });
            var path = Environment.GetEnvironmentVariable("PUSH_OUTBOX") ?? "push-outbox.jsonl";
            lock (OutboxLock)
                File.AppendAllText(path, line + Environment.NewLine);
            Console.WriteLine("[push stand-in] " + line);
            return Task.FromResult(id);
        }

        /// <summary>
        /// A message with no token becomes a failed response here; the real client checks the whole
        /// batch first and throws.
        /// </summary>
        public async Task<BatchResponse> SendEachAsync(IEnumerable<Message> messages, CancellationToken cancellationToken = default)
        {
            var responses = new List<SendResponse>();
            foreach (var message in messages)
            {
                try
                {
                    await SendAsync(message, cancellationToken);
                    responses.Add(new SendResponse());
                }
                catch (Exception ex) { responses.Add(new SendResponse { Exception = ex }); }
            }
            return new BatchResponse { Responses = responses };
        }
    }
}
