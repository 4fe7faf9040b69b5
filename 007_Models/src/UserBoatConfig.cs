/*
 * Pairs a boat ID with its configuration held as a string.
 */
namespace Models
{
    public class UserBoatConfig
    {
        public string BoatID { get; set; }
        public string Configuration { get; set; }
    }
}
