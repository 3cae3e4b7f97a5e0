/*
 * Stores and looks up app clients in the database, giving each new client a prefixed random
 * identifier and a random secret of which only a hash is kept. A credential check hashes the
 * presented secret the same way and compares it with the stored hash, then records the last-used
 * time. Deactivation clears IsActive, which makes later credential checks fail and keeps the
 * client out of the owner and website listings, since those filter on isActive.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using System.Security.Cryptography;
using System.Text;

namespace TorroZo.Data.Repositories.Platform;

public class AppClientRepository(OeCore oeCore) : DataRepository(oeCore)
{
    public async Task<AppClient?> GetByIdAsync(DbObjectId appClientId) =>
        await DbCentre.AppClients.Where(x => x.Id == appClientId).FetchAsync();

    public async Task<AppClient?> GetByClientIdAsync(string clientId) =>
        await DbCentre.AppClients.Where(x => x.ClientId == clientId).FetchAsync();

    /// <summary>
    /// Validate client credentials — checks client_id + hashed secret
    /// </summary>
    public async Task<AppClient?> VerifyClientCredentialsAsync(string clientId, string clientSecret)
    {
        // A missing client and an inactive one both give null, the same result as a wrong secret,
        // so the caller cannot tell which check failed.
        var client = await GetByClientIdAsync(clientId);
        if (client == null || !client.IsActive) return null;

        // Verify secret — compare hashed
        var inputHash = HashClientSecret(clientSecret);
        // Both sides are Base64 of SHA-256 over the UTF-8 secret, so the same secret always yields
        // the same string and plain string equality decides the match.
        if (client.ClientSecretHash != inputHash) return null;

        // The returned object also carries the new time, matching what is written below.
        client.LastUsedOnUtc = DateTime.UtcNow;
        // Only the last-used time is written, so a change made to this client between the read and
        // this write, such as a deactivation, is kept.
        await DbCentre.GetCollection<AppClient>()
            .UpdateOneAsync(c => c.Id == client.Id, Builders<AppClient>.Update.Set(c => c.LastUsedOnUtc, client.LastUsedOnUtc));

        return client;
    }

    /// <summary>
    /// Create a new app client — returns plain secret ONCE only
    /// </summary>
    public async Task<CreateAppClientResponse> CreateAppClientAsync(CreateAppClientRequest request)
    {
        var clientId = GenerateClientId(request.ClientType);
        // The plain secret lives only in this local and the response; the database receives just
        // its hash.
        var clientSecret = GenerateClientSecret();
        var clientSecretHash = HashClientSecret(clientSecret);

        var appClient = new AppClient
        {
            Id = DbObjectId.NewId(),
            ClientId = clientId,
            ClientSecretHash = clientSecretHash,
            Name = request.Name,
            Description = request.Description,
            ClientType = request.ClientType,
            GrantTypes = request.GrantTypes,
            Scopes = request.Scopes,
            RedirectUris = request.RedirectUris,
            AccessTokenLifetimeSeconds = request.AccessTokenLifetimeSeconds,
            RefreshTokenLifetimeSeconds = request.RefreshTokenLifetimeSeconds,
            RateLimitPerSecond = request.RateLimitPerSecond,
            OwnerMerchantId = request.OwnerMerchantId,
            OwnerCustomerId = request.OwnerCustomerId,
            AssociatedWebsiteId = request.AssociatedWebsiteId,
            AssociatedSalesChannelId = request.AssociatedSalesChannelId,
            CreatedByContactId = request.CreatedByContactId,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        await DbCentre.GetCollection<AppClient>().InsertOneAsync(appClient);

        return new CreateAppClientResponse
        {
            AppClient = appClient,
            ClientSecret = clientSecret // ⚠ Only time this is returned in plain text
        };
    }

    /// <summary>
    /// The isActive entry keeps deactivated clients out of this list, alongside the merchant match.
    /// </summary>
    public async Task<List<AppClient>> GetByOwnerMerchantAsync(DbObjectId merchantId) =>
        await DbCentre.AppClients
           .Query(new Dictionary<string, object>
            {
                ["ownerMerchantId"] = merchantId,
                ["isActive"] = true
            }).ToListAsync();

    public async Task<List<AppClient>> GetByOwnerCustomerAsync(DbObjectId customerId) =>
        await DbCentre.AppClients
            .Query(new Dictionary<string, object>
            {
                ["ownerCustomerId"] = customerId,
                ["isActive"] = true
            }).ToListAsync();

    public async Task<List<AppClient>> GetByWebsiteAsync(DbObjectId websiteId) =>
        await DbCentre.AppClients
            .Query(new Dictionary<string, object>
            {
                ["associatedWebsiteId"] = websiteId,
                ["isActive"] = true
            }).ToListAsync();

    /// <summary>
    /// False means only that no client has this id; an already inactive client is written again and
    /// still gives true.
    /// </summary>
    public async Task<bool> DeactivateAsync(DbObjectId appClientId)
    {
        var appClient = await GetByIdAsync(appClientId);
        if (appClient == null) return false;

        appClient.IsActive = false;
        appClient.UpdatedOnUtc = DateTime.UtcNow;

        // Only IsActive and UpdatedOnUtc are written, so other fields changed since the read are
        // kept.
        await DbCentre.GetCollection<AppClient>()
            .UpdateOneAsync(c => c.Id == appClient.Id, Builders<AppClient>.Update
                .Set(c => c.IsActive, false).Set(c => c.UpdatedOnUtc, appClient.UpdatedOnUtc));
        return true;
    }

    // ================================================
    // PRIVATE HELPERS
    // ================================================

    private string GenerateClientId(AppClientType clientType) =>
        $"{(clientType == AppClientType.OeInternal ? "oe-internal" :
             clientType == AppClientType.Merchant ? "merchant" :
             clientType == AppClientType.Customer ? "customer" : "app")}-" +
        $"{Guid.NewGuid().ToString("N").Substring(0, 16)}";

    /// <summary>
    /// The 32 random bytes come from the system cryptographic generator, and Base64 turns them into
    /// 44 characters: 11 groups of 4, the last ending in one '=' pad.
    /// </summary>
    private string GenerateClientSecret()
    {
        // Generate cryptographically secure random secret
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// SHA-256 always gives 32 bytes, so the stored hash is also 44 Base64 characters; there is no
    /// salt, so verifying just recomputes it from the presented secret.
    /// </summary>
    private string HashClientSecret(string clientSecret)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(clientSecret));
        return Convert.ToBase64String(bytes);
    }
}
