/*
 * Shapes for dashboard boat counts. BoatCount nests three breakdowns, each with its own total.
 * TotalBoats splits all boats into active and inactive. ActiveBoats splits active boats into
 * Voyagae, Moored and DisConnect. DisConnectedBoats splits disconnected boats into Voyagae and
 * Moored. Dashboardcounts carries the same kind of totals as one flat record with no nesting.
 */
using MongoDB.Bson;
using System.Text.Json.Serialization;

namespace Models
{
    public class BoatCount
    {
        public TotalBoats totalBoats { get; set; }
        public ActiveBoats activeBoats { get; set; }
        public DisConnectedBoats disConnectedBoats { get; set; }
    }
    public class TotalBoats
    {
        public int TotalBoat { get; set; }
        public int ActiveBoats { get; set; }
        public int InActiveBoats { get; set; }
    }
    public class ActiveBoats
    {
        public int TotalActiveBoat { get; set; }
        public int Voyagae { get; set; }
        public int Moored { get; set; }
        public int DisConnect { get; set; }
    }
    public class DisConnectedBoats
    {
        public int TotalDisconnectedBoat { get; set; }
        public int Voyagae { get; set; }
        public int Moored { get; set; }
    }
    public class Dashboardcounts
    {
        public int TotalBoats { get; set; }
        public int TotalActiveBoat { get; set; }
        public int Voyagae { get; set; }
        public int Moored { get; set; }
        public int DisConnect { get; set; }
    }
}
