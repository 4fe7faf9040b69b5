// Starts every stand-in of README.md on this machine: the MongoDB stand-in on 127.0.0.1:27017,
// the SMS gateway and weather provider stand-ins on 127.0.0.1:5090, and the mail server
// (netDumbster) on 127.0.0.1:2525, printing each mail it receives.
using System;
using System.IO;
using System.Threading.Tasks;
using netDumbster.smtp;

namespace StandIns
{
    public static class Program
    {
        public static async Task Main()
        {
            using var mongo = new MongoStandIn(27017, Path.Combine(AppContext.BaseDirectory, "seed.json")).Start();
            await using var http = new HttpStandIns(5090);
            await http.StartAsync();
            using var smtp = StartMail(2525);
            Console.WriteLine("Stand-ins ready: MongoDB 127.0.0.1:27017, SMS and weather http://127.0.0.1:5090, SMTP 127.0.0.1:2525");
            await http.WaitForShutdownAsync();
        }

        public static SimpleSmtpServer StartMail(int port)
        {
            var smtp = SimpleSmtpServer.Start(port);
            smtp.MessageReceived += (sender, e) =>
                Console.WriteLine($"[mail stand-in] to {string.Join(",", (object[])e.Message.ToAddresses)}: {e.Message.Subject}\n{e.Message.MessageParts[0].BodyData}");
            return smtp;
        }
    }
}
