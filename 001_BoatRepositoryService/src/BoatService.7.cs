using MongoDB.Bson;
using MongoDB.Driver;
using Models;
using MongoDBContext;
using System.Linq.Expressions;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {
        #region Vessel Listing

        #endregion vessel Listing
    }
}
