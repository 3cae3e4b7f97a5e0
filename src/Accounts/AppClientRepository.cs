/*
 * Looks up an app client whose status is 10, either by its string client id (optionally also
 * matching the secret) or by its numeric Id. It returns the first match or null. A blank string id
 * or a non-positive numeric id throws TorroZoDbException instead of querying.
 */
using MongoDB.Driver;
using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

public class AppClientRepository: DataRepository
{
    #region Constructor

    public AppClientRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #endregion
    
    #region Methods

    public async Task<AppClient> GetAppClientAsync(string clientId, string clientSecret = null)
    {
        if (clientId.IsNotNullOrEmpty())
        {
            var query = $"clientId = @clientId and status = 10 ";
            // The secret is only added to the filter when supplied, so a call without it matches
            // on clientId and status alone.
            if (clientSecret.IsNotNullOrEmpty())
            {
                query += " and clientSecret = @clientSecret";
            }

            // Both values are always bound as parameters; when the secret is blank the query text
            // simply never references it.
            return await DbCentre.AppClients.Query(query).Params(new {  clientId, clientSecret })
                .FirstOrDefaultAsync();
        }
        throw new TorroZoDbException("Unable to retrieve the requested app client");
    }
    
    
    public async Task<AppClient> GetAppClientAsync(long clientId )
    {
        if (clientId > 0)
        {
            return await DbCentre.AppClients.Query($"Id = @clientId and status = 10").Params(new {  clientId })
                .FirstOrDefaultAsync();
        }
        throw new TorroZoDbException("Unable to retrieve the requested app client");
    }
    
    #endregion
    
    
}
