/*
 * Stores and queries IP block rules and security rules in MongoDB through DbCentre. A block counts
 * as in force when its status is Active and expiresAt is missing, null, or later than the current
 * UTC time, and the check and listing queries both spell out that test. Unblocking and cleanup
 * keep the documents: they load the matching rules, change fields on each, and replace the stored
 * document by Id one at a time.
 */
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Kortex.Security;
namespace TorroZo.Data.Repositories.Core.Infrastructure;
public class SecurityRepository :DataRepository ,IOEliteDataRepository
{
    public SecurityRepository(OeCore oeCore) : base(oeCore) { }
    
    #region IP Blocking Operations
    
    /// <summary>
    /// Returns true when at least one in-force rule exists for this exact address string. A rule
    /// whose expiresAt is ten minutes ahead counts, while one that expired a minute ago does not,
    /// even while it is still Active.
    /// </summary>
    public async Task<bool> IsIpBlockedAsync(string ipAddress)
    {
        var query= new Dictionary<string, object>
        {
            ["ipAddress"] = ipAddress,
            ["status"] = EntityStatus.Active,
            ["$or"] = new Dictionary<string, object>[]
            {
                new Dictionary<string, object>
                {
                    // The three $or branches cover permanent blocks stored without the field,
                    // permanent blocks stored with null, and timed blocks whose expiry is still
                    // ahead.
                    ["expiresAt"] = new Dictionary<string, object>
                    {
                        ["$exists"] = false
                    }
                },
                new Dictionary<string, object>
                {
                    ["expiresAt"] = null
                },
                new Dictionary<string, object>
                {
                    ["expiresAt"] = new Dictionary<string, object>
                    {
                        ["$gt"] = DateTime.UtcNow
                    }
                }
            }
        };
        
        var blockRule = await DbCentre.IpBlockRules.Query(query).FirstOrDefaultAsync();
        
        return blockRule != null;
    }
    
    /// <summary>
    /// A null duration leaves ExpiresAt null, which the in-force queries treat as permanent; a
    /// one-hour duration sets it one hour after now. Each call inserts a new document, so one
    /// address can hold several Active rules.
    /// </summary>
    public async Task BlockIpAddressAsync(string ipAddress, string reason, TimeSpan? duration = null)
    {
        var blockRule = new Common.Kortex.Security.IpBlockRule
        {
            Id= DbObjectId.NewId(),
            IpAddress = ipAddress,
            Reason = reason,
            BlockedAt = DateTime.UtcNow,
            ExpiresAt = duration.HasValue ? DateTime.UtcNow.Add(duration.Value) : null,
            Status = EntityStatus.Active
        };
        await DbCentre.GetCollection<Common.Kortex.Security.IpBlockRule>().InsertOneAsync(blockRule);
    }
    
    public async Task UnblockIpAddressAsync(string ipAddress)
    {
        var query = new Dictionary<string, object>
        {
            ["ipAddress"] = ipAddress,
            ["status"] = EntityStatus.Active
        };
        
        // Loads every Active rule for the address, expired ones included, so they all end
        // together; if none match, nothing is written.
        var blockRules = await DbCentre.IpBlockRules.Query(query).ToListAsync();
        
        var collection = DbCentre.GetCollection<Common.Kortex.Security.IpBlockRule>();
        
        foreach (var rule in blockRules)
        {
            // UnblockedAt is set here, whereas cleanup changes only Status.
            rule.Status = EntityStatus.Deleted;
            rule.UnblockedAt = DateTime.UtcNow;
            
            // The whole stored document matched by Id is replaced with this modified object.
            var filter = Builders<Common.Kortex.Security.IpBlockRule>.Filter.Eq(r => r.Id, rule.Id);
            await collection.ReplaceOneAsync(filter, rule);
        }
    }
    
    public async Task<List<string>> GetBlockedIpAddressesAsync()
    {
        var query = new Dictionary<string, object>
        {
            ["status"] = EntityStatus.Active,
            ["$or"] = new Dictionary<string, object>[]
            {
                new Dictionary<string, object>
                {
                    ["expiresAt"] = new Dictionary<string, object>
                    {
                        ["$exists"] = false
                    }
                },
                new Dictionary<string, object>
                {
                    ["expiresAt"] = null
                },
                new Dictionary<string, object>
                {
                    ["expiresAt"] = new Dictionary<string, object>
                    {
                        ["$gt"] = DateTime.UtcNow
                    }
                }
            }
        };
        
        var blockRules = await DbCentre.IpBlockRules.Query(query).ToListAsync();
        
        // Distinct turns several active rules for one address into a single entry.
        return blockRules.Select(rule => rule.IpAddress).Distinct().ToList();
    }
    
    /// <summary>
    /// Filters on the address alone, so Deleted and expired rules are returned too.
    /// </summary>
    public async Task<List<TorroZo.Common.Kortex.Security.IpBlockRule>> GetBlockRulesAsync(string ipAddress)
    {
        var query = new Dictionary<string, object>
        {
            ["ipAddress"] = ipAddress
        };
        
        return await DbCentre.IpBlockRules.Query(query).ToListAsync();
    }
    
    public async Task CleanupExpiredBlockRulesAsync()
    {
        // Matches Active rules with a non-null expiresAt at or before now, the counterpart of the
        // timed branch in the in-force test; rules with no expiry are never selected.
        var query = new Dictionary<string, object>
        {
            ["status"] = EntityStatus.Active,
            ["expiresAt"] = new Dictionary<string, object>
            {
                ["$exists"] = true,
                ["$ne"] = null,
                ["$lte"] = DateTime.UtcNow
            }
        };
        
        var expiredRules = await DbCentre.IpBlockRules.Query(query).ToListAsync();
        
        var collection = DbCentre.GetCollection<Common.Kortex.Security.IpBlockRule>();
        
        foreach (var rule in expiredRules)
        {
            rule.Status = EntityStatus.Deleted;
            
            var filter = Builders<Common.Kortex.Security.IpBlockRule>.Filter.Eq(r => r.Id, rule.Id);
            await collection.ReplaceOneAsync(filter, rule);
        }
    }
    
    #endregion
    
    #region Security Rule Operations
    
    /// <summary>
    /// Only Active security rules are returned, with no ordering applied.
    /// </summary>
    public async Task<List<TorroZo.Common.Kortex.Security.SecurityRule>> GetSecurityRulesAsync()
    {
        var query = new Dictionary<string, object>
        {
            ["status"] = EntityStatus.Active
        };
        
        return await DbCentre.SecurityRules.Query(query).ToListAsync();
    }
    
    #endregion
}
