/*
 * Reads and writes merchant documents in a MongoDB store through the DbCentre inherited from
 * DataRepository. The single and list lookups return only Active merchants. Creation assigns a
 * fresh id and then stores the merchant through SaveAsync, which replaces any document with that
 * id or inserts one if none exists. Search builds one query from the optional fields of a
 * MerchantQuery, writes paging and sort defaults back into that query object, then fetches one
 * sorted page and a separate total count over the same filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Core.Accounts;

public class MerchantRepository : DataRepository
{
    public MerchantRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<Merchant> GetMerchantAccountAsync(DbObjectId merchantId)
    {
        // An inactive merchant with this id is filtered out exactly as if it did not exist.
        return await DbCentre.Merchants.Where(m => m.Id == merchantId && m.Status == EntityStatus.Active)
                             .FetchAsync();
    }

    public async Task<List<Merchant>> GetAllActiveMerchantsAsync()
    {
        return await DbCentre.Merchants.Where(m => m.Status == EntityStatus.Active).ToListAsync();
    }

    public async Task<Merchant> CreateMerchantAsync(Merchant merchant)
    {
        // Any id already on the incoming object is overwritten, so passing an existing merchant
        // stores a second document under a new id instead of updating the first.
        merchant.Id = DbObjectId.NewId();
        return await SaveAsync(merchant);
    }

    public async Task<Merchant> SaveAsync(Merchant merchant)
    {
        var collection = DbCentre.GetCollection<Merchant>();
        // SaveAsync also accepts new merchants: an Empty id is replaced before the filter is
        // built, so the upsert below inserts them.
        if (merchant.Id == DbObjectId.Empty)
        {
            merchant.Id = DbObjectId.NewId();
        }

        var filter = Builders<Merchant>.Filter.Eq(p => p.Id, merchant.Id);
        // With upsert on, a missing id means insert; otherwise the whole stored document is
        // replaced by this object, so fields left unset here are not kept from the old version.
        var options = new ReplaceOptions { IsUpsert = true };

        await collection.ReplaceOneAsync(filter, merchant, options);
        return merchant;
    }

    public async Task<MerchantCollection> SearchMerchantsAsync(MerchantQuery query)
    {
        // Defaults are written back onto the caller's query; for example PageSize 0 and PageIndex
        // -3 become 20 and 0, the first page of twenty.
        if (query.PageSize <= 0)
            query.PageSize = 20;
        if (query.PageIndex < 0)
            query.PageIndex = 0;
        if (string.IsNullOrWhiteSpace(query.Sort))
            query.Sort = "name asc";

        var mongoQuery = DbCentre.Merchants;

        // Search filter
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Only this free-text search is case-insensitive, lowercasing both sides; a match in
            // Name, CompanyName or Email is enough, and null company or email values are skipped.
            var searchTerm = query.Search.ToLower();
            mongoQuery = mongoQuery.Where(m =>
                    m.Name.ToLower().Contains(searchTerm) ||
                    (m.CompanyName != null && m.CompanyName.ToLower().Contains(searchTerm)) ||
                    (m.Email != null && m.Email.ToLower().Contains(searchTerm)));
        }

        // Additional filters
        if (!string.IsNullOrWhiteSpace(query.Name))
            mongoQuery = mongoQuery.Where(m => m.Name != null && m.Name.Contains(query.Name));

        // Like the Name filter above, this one and the Email, Industry and SubscriptionPlan
        // filters use Contains on the raw value, so their case matters.
        if (!string.IsNullOrWhiteSpace(query.CompanyName))
            mongoQuery = mongoQuery.Where(m => m.CompanyName != null && m.CompanyName.Contains(query.CompanyName));

        if (!string.IsNullOrWhiteSpace(query.Email))
            mongoQuery = mongoQuery.Where(m => m.Email != null && m.Email.Contains(query.Email));

        // Each filter that is set narrows the query further, so all given conditions must hold
        // together.
        if (query.MerchantType.HasValue)
            mongoQuery = mongoQuery.Where(m => m.MerchantType == query.MerchantType.Value);

        if (query.BusinessType.HasValue)
            mongoQuery = mongoQuery.Where(m => m.BusinessType == query.BusinessType.Value);

        if (!string.IsNullOrWhiteSpace(query.Industry))
            mongoQuery = mongoQuery.Where(m => m.Industry != null && m.Industry.Contains(query.Industry));

        if (query.Tier.HasValue)
            mongoQuery = mongoQuery.Where(m => m.Tier == query.Tier.Value);

        if (!string.IsNullOrWhiteSpace(query.SubscriptionPlan))
            mongoQuery = mongoQuery.Where(m => m.SubscriptionPlan != null && m.SubscriptionPlan.Contains(query.SubscriptionPlan));

        if (query.Status.HasValue)
            mongoQuery = mongoQuery.Where(m => m.Status == query.Status.Value);

        // Both date bounds are inclusive; a From later than To matches nothing.
        if (query.CreatedOnUtcFrom.HasValue)
            mongoQuery = mongoQuery.Where(m => m.CreatedOnUtc >= query.CreatedOnUtcFrom.Value);

        if (query.CreatedOnUtcTo.HasValue)
            mongoQuery = mongoQuery.Where(m => m.CreatedOnUtc <= query.CreatedOnUtcTo.Value);

        // Merchants with no UpdatedOnUtc are excluded whenever either update bound is given.
        if (query.UpdatedOnUtcFrom.HasValue)
            mongoQuery = mongoQuery.Where(m => m.UpdatedOnUtc.HasValue && m.UpdatedOnUtc >= query.UpdatedOnUtcFrom.Value);

        if (query.UpdatedOnUtcTo.HasValue)
            mongoQuery = mongoQuery.Where(m => m.UpdatedOnUtc.HasValue && m.UpdatedOnUtc <= query.UpdatedOnUtcTo.Value);

        // The count takes every filter above, without the order and paging below.
        var countQuery = mongoQuery;

        // Sorting
        var sortField = (query.Sort.IsNullOrEmpty() ? "name asc" : query.Sort).Split(' ')[0];
        // The first word of Sort names the field and "desc" anywhere makes it descending, so
        // "createdOnUtc desc" sorts by newest creation first.
        var isDescending = (query.Sort.IsNullOrEmpty() ? "name asc" : query.Sort).Contains("desc");
        // An unknown field falls back to ascending by name, even when descending was asked for.
        mongoQuery = sortField?.ToLower() switch
        {
            "name" => isDescending ? mongoQuery.OrderByDescending(m => m.Name) : mongoQuery.OrderBy(m => m.Name),
            "companyname" => isDescending
                ? mongoQuery.OrderByDescending(m => m.CompanyName)
                : mongoQuery.OrderBy(m => m.CompanyName),
            "email" => isDescending ? mongoQuery.OrderByDescending(m => m.Email) : mongoQuery.OrderBy(m => m.Email),
            "merchanttype" => isDescending
                ? mongoQuery.OrderByDescending(m => m.MerchantType)
                : mongoQuery.OrderBy(m => m.MerchantType),
            "tier" => isDescending ? mongoQuery.OrderByDescending(m => m.Tier) : mongoQuery.OrderBy(m => m.Tier),
            "createdonutc" => isDescending
                ? mongoQuery.OrderByDescending(m => m.CreatedOnUtc)
                : mongoQuery.OrderBy(m => m.CreatedOnUtc),
            "updatedonutc" => isDescending
                ? mongoQuery.OrderByDescending(m => m.UpdatedOnUtc)
                : mongoQuery.OrderBy(m => m.UpdatedOnUtc),
            _ => mongoQuery.OrderBy(m => m.Name)
        };

        // Paging - get records and total count
        var records = await mongoQuery.Skip(query.PageIndex * query.PageSize)
                                      .Take(query.PageSize)
                                      .ToListAsync();

        var collection = new MerchantCollection();
        collection.AddRange(records);

        // The count runs as a separate query without Skip or Take: with 45 matches, PageSize 20
        // and PageIndex 2, the page holds 5 records while TotalRecordsCount is 45.
        collection.TotalRecordsCount = (int)await countQuery.CountAsync();
        return collection;
    }
}
