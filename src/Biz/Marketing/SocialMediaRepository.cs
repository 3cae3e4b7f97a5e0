/*
 * Stores and queries social media posts and connected accounts in collections on a shared
 * DbCentre. Every read and delete matches on the owning merchant id. The create methods assign an
 * id and creation time only when the id is empty, then upsert. Updates replace a stored post
 * without upserting.
 */
using MongoDB.Driver;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Marketing;


public class SocialMediaRepository
{
    private readonly DbCentre _dbCentre;

    public SocialMediaRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    #region SocialMediaPost

    public async Task<SocialMediaPost> CreatePostAsync(SocialMediaPost post)
    {
        // Only a record with an empty id gets a new id and creation time. A record that already
        // has an id keeps its CreatedOnUtc and is overwritten whole.
        if (post.Id == DbObjectId.Empty)
        {
            post.Id = DbObjectId.NewId();
            post.CreatedOnUtc = DateTime.UtcNow;
        }
        post.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.SocialMediaPosts.ReplaceAsync(post, upsert: true);
        return post;
    }

    public async Task<SocialMediaPost> GetPostByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        // Matching the merchant as well as the id keeps another merchant's post from being
        // returned.
        return await _dbCentre.SocialMediaPosts
            .Where(p => p.Id == id && p.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<(List<SocialMediaPost> items, int total)> ListPostsAsync(
        DbObjectId merchantId,
        PostStatus? status = null,
        SocialPlatform? platform = null,
        string? campaignId = null,
        int page = 1,
        int pageSize = 20)
    {
        var query = _dbCentre.SocialMediaPosts
            .Where(p => p.OwnerMerchantId == merchantId);

        if (status.HasValue)
            query = query.Where(p => p.Status == status.Value);

        if (platform.HasValue)
            query = query.Where(p => p.Platforms.Contains(platform.Value));

        if (!string.IsNullOrEmpty(campaignId))
            query = query.Where(p => p.CampaignId == campaignId);

        // The count runs before paging, so total covers every match rather than only this page.
        var total = (int)await query.CountAsync();
        var items = await query
            .OrderByDescending(p => p.CreatedOnUtc)
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (items, total);
    }

    public async Task<SocialMediaPost> UpdatePostAsync(SocialMediaPost post)
    {
        post.UpdatedOnUtc = DateTime.UtcNow;
        // Without upsert, a post that is not already stored is not inserted.
        await _dbCentre.SocialMediaPosts.ReplaceAsync(post, upsert: false);
        return post;
    }

    public async Task<bool> DeletePostAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await _dbCentre.SocialMediaPosts
            .Where(p => p.Id == id && p.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // This is false when no post matches both the id and the merchant.
        return result.DeletedCount > 0;
    }

    #endregion

    #region SocialMediaAccount

    public async Task<SocialMediaAccount> CreateAccountAsync(SocialMediaAccount account)
    {
        // Follows the same id and timestamp rule as CreatePostAsync.
        if (account.Id == DbObjectId.Empty)
        {
            account.Id = DbObjectId.NewId();
            account.CreatedOnUtc = DateTime.UtcNow;
        }
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.SocialMediaAccounts.ReplaceAsync(account, upsert: true);
        return account;
    }

    public async Task<List<SocialMediaAccount>> GetAccountsAsync(DbObjectId merchantId)
    {
        return await _dbCentre.SocialMediaAccounts
            .Where(a => a.OwnerMerchantId == merchantId)
            .OrderBy(a => a.Platform)
            .FetchAsync();
    }

    public async Task<bool> DisconnectAccountAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await _dbCentre.SocialMediaAccounts
            .Where(a => a.Id == id && a.OwnerMerchantId == merchantId)
            .DeleteAsync();
        // A wrong merchant id deletes nothing and returns false.
        return result.DeletedCount > 0;
    }

    #endregion
}
