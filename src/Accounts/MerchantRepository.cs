/*
 * Fetches one merchant account by id from the Accounts collection. Only an account whose status is
 * Active matches, so an inactive or unknown id yields null.
 */
using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

public class MerchantRepository: DataRepository
{
    public MerchantRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #region Methods

    public async Task<MerchantAccount> GetMerchantAccountAsync(long merchantId)
    {
        var query = new Dictionary<string, object>
        {
            { "id", merchantId },
            { "status", (int)EntityStatus.Active }
        };

        return await DbCentre.Accounts.Query(query)
            .FirstOrDefaultAsync();
    }

    #endregion
}
