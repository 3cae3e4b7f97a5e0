/*
 * Creates app tokens and lists a client's tokens, each inside its own DbCentre transaction that is
 * committed before the result is returned. Creation rejects a non-positive AppClientId before any
 * connection is made. Listing first deletes the client's expired tokens and then reads up to 100
 * of the newest, both on the same session.
 */
using MongoDB.Driver;
using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

public class AppTokenRepository : DataRepository
{
    #region Constructor

    public AppTokenRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #endregion
    
    #region Methods

    public async Task<AppToken> CreateAppTokenAsync(AppToken appToken)
    {
        // Zero or negative client ids are refused here, so no transaction is opened for them.
        if (appToken.AppClientId <= 0 )
        {
            throw new InvalidOperationException("Invalid appClientId");
        }
        
        // Get a database centre & open a transaction
        using var db = new DbCentre(OeCore);
        using var trans = await db.GetDbTransactionAsync();
        try
        {
            // Insert app token
            var insertedToken = await db.AppTokens
                .WithTransaction(trans.Session)
                .InsertOneAsync(appToken);
            
            // A null insert result counts as failure; throwing here means CommitAsync below is
            // never reached.
            if (insertedToken == null)
            {
                throw new InvalidOperationException("Failed to create app token");
            }
            
            
            // commit transaction
            await trans.CommitAsync();
            return insertedToken;
        }
        catch
        {
            // exception will be handled by OeCore
            throw;
        }
    }

    /// <summary>
    /// Get app tokens by client
    /// </summary>
    /// <param name="clientId"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task<AppTokenCollection> GetAppTokensByClientAsync(long clientId)
    {
        // Get a database centre & open a transaction
        using var db = new DbCentre(OeCore);
        using var trans = await db.GetDbTransactionAsync();
        // Expired tokens are purged before the read so they can never fill any of the 100 slots.
        // For example, with 150 tokens of which 60 have expiresOnUtc earlier than now, 60 are
        // deleted and all 90 remaining are returned, newest createdOnUtc first.
        try
        {
             // purge expired tokens
             await db.AppTokens.WithTransaction(trans.Session)
                 .Query(new Dictionary<string, object>
                 {
                     { "appClientId", clientId },
                     { "expiresOnUtc", new Dictionary<string, object>() { { "$lt", DateTime.UtcNow } } }
                 })
                 .DeleteManyAsync();
            
             // get latest 100 tokens
            var result =await db.AppTokens.WithTransaction(trans.Session).Query(new Dictionary<string, object>
                {
                    { "appClientId", clientId },

                })
                .Sort("createdOnUtc desc")
                .Skip(0)
                .Limit(100)
                .ToListAsync();
            // commit transaction
            await trans.CommitAsync();

            // The list is copied into an AppTokenCollection only after the commit succeeds, so a
            // failed commit returns nothing.
            var collection = new AppTokenCollection();
            collection.AddRange(result);
            return collection;
        }
        catch
        {
            // exception will be handled by OeCore
            throw;
        }
    }

    #endregion
}
