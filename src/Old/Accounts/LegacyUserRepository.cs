/*
 * Looks up legacy user accounts in the MongoDB collection of LegacyUser documents, by email, by
 * username, or by one value tested against both fields. Each lookup returns the first matching
 * document, or null when none matches.
 */
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Old.Accounts;

namespace TorroZo.Data.Repositories.Old.Accounts;

public class LegacyUserRepository : DataRepository
{
    #region Constructors

    public LegacyUserRepository(OeCore oeCore)
        : base(oeCore) { }

    #endregion

    #region Queries

    public async Task<LegacyUser> GetLegacyUserByEmailAsync(string email)
    {
        return await DbCentre.GetCollection<LegacyUser>()
                                 .Find(u => u.Email == email)
                                 .FirstOrDefaultAsync();
    }

    public async Task<LegacyUser> GetLegacyUserByUsernameAsync(string username)
    {
        return await DbCentre.GetCollection<LegacyUser>()
                                 .Find(u => u.Username == username)
                                 .FirstOrDefaultAsync();
    }

    public async Task<LegacyUser> GetLegacyUserByEmailOrUsernameAsync(string emailOrUsername)
    {
        // The value matches a document if it equals either its Email or its Username. If one
        // user's email equals another user's username, the result is whichever document the driver
        // returns first.
        return await DbCentre.GetCollection<LegacyUser>()
                                 .Find(u => u.Email == emailOrUsername || u.Username == emailOrUsername)
                                 .FirstOrDefaultAsync();
    }

    #endregion
}
