/*
 * Holds the connection string, database name and collection name for a database.
 */
namespace Models
{
    public class DSMDbSetting
    {
        public string ConnectionString { get; set; }

        public string DatabaseName { get; set; }

        public string CollectionName { get; set; }
    }

   
}
