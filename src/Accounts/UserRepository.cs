using TorroZo.Common.Accounts;
using TorroZo.Common.ExtensionMethods;
using TorroZo.Restme;

namespace TorroZo.Data.Repositories.Accounts;

public class UserRepository: DataRepository
{
    #region Constructor

    public UserRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #endregion
    
    #region Methods

    /// <summary>
    /// Only positive ids and a non-empty email become filters, and all given filters must match
    /// together. With none given, the filter is empty and the first user of any kind is returned.
    /// </summary>
    public async Task<User> GetUserAsync(long userId, string email, long ownerMerchantId,long salesChannelId)
    {
        var searchQuery = new Dictionary<string, object>();
        if (userId > 0)
        {
            searchQuery["Id"] = userId;
        }

        if (email.IsNotNullOrEmpty())
        {
            searchQuery["email"] = email;
        }

        if (ownerMerchantId > 0)
        {
            searchQuery["ownerAccountId"] = ownerMerchantId;
        }

        if (salesChannelId > 0)
        {
            searchQuery["associatedSalesChannelId"] = salesChannelId;
        }

        return await DbCentre.Users.Query(searchQuery).FirstOrDefaultAsync();
    }

    #endregion


}
