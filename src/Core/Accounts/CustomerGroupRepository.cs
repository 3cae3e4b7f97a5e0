/*
 * Stores and queries a merchant's customer groups in a MongoDB collection. Every read goes through
 * the DbCentre.CustomerGroups query and is filtered by the owner merchant id. Writes use the
 * driver collection directly, with filters built on the group id. CreateAsync assigns a fresh id
 * and then hands off to SaveAsync, whose replace-with-upsert either inserts the group or
 * overwrites the whole stored document. SearchAsync and CountAsync apply the same filters, so a
 * caller can page results and show a total.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Common.Storage;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataRepository;

namespace TorroZo.Data.Repositories.Core.Accounts
{
    public class CustomerGroupRepository: DataRepository
    {
        public CustomerGroupRepository(OeCore oeCore) : base(oeCore)
        {
        }
        /// <summary>
        /// Insert a new customer group
        /// </summary>
        public async Task<Tag<CustomerGroupData>> CreateAsync(Tag<CustomerGroupData> group)
        {
            // Any id already on the group is overwritten, so passing an existing group here saves
            // a copy under a new id rather than updating it.
            group.Id = DbObjectId.NewId();
            return await SaveAsync(group);
        }

        /// <summary>
        /// Get a customer group by its ObjectId
        /// </summary>
        public async Task<Tag<CustomerGroupData>> GetByIdAsync(DbObjectId groupId, DbObjectId merchantId)
        {
            return await DbCentre.CustomerGroups
                .Where(g => g.Id == groupId && g.OwnerMerchantId == merchantId)
                .FetchAsync();
        }

        /// <summary>
        /// Composite upsert for a customer group (all writes via DbCentre)
        /// </summary>
        public async Task<Tag<CustomerGroupData>> SaveAsync(Tag<CustomerGroupData> group)
        {
            var collection = DbCentre.GetCollection<Tag<CustomerGroupData>>(null);
            // An empty id is replaced first, so the upsert below inserts a new document keyed on a
            // real id.
            if (group.Id == DbObjectId.Empty)
            {
                group.Id = DbObjectId.NewId();
            }
            // The filter matches on id alone, and the passed object replaces the stored document
            // whole, so any field left unset on it is overwritten too.
            var filter = global::MongoDB.Driver.Builders<Tag<CustomerGroupData>>.Filter.Eq(g => g.Id, group.Id);
            // IsUpsert makes ReplaceOneAsync insert the group when no document has its id, so one
            // call serves both create and update.
            var options = new global::MongoDB.Driver.ReplaceOptions { IsUpsert = true };
            await collection.ReplaceOneAsync(filter, group, options);
            return group;
        }

        /// <summary>
        /// Delete a customer group by its ObjectId and merchantId
        /// </summary>
        public async Task<bool> DeleteAsync(DbObjectId groupId, DbObjectId merchantId)
        {
            var collection = DbCentre.GetCollection<Tag<CustomerGroupData>>(null);
            // Both the id and the owner merchant must match, so an id belonging to another
            // merchant deletes nothing and the method returns false.
            var filter = global::MongoDB.Driver.Builders<Tag<CustomerGroupData>>.Filter.And(
                global::MongoDB.Driver.Builders<Tag<CustomerGroupData>>.Filter.Eq(g => g.Id, groupId),
                global::MongoDB.Driver.Builders<Tag<CustomerGroupData>>.Filter.Eq(g => g.OwnerMerchantId, merchantId)
            );
            var result = await collection.DeleteOneAsync(filter);
            // DeleteOneAsync removes at most one document; DeletedCount is 0 when nothing matched,
            // which gives false.
            return result.DeletedCount > 0;
        }

        /// <summary>
        /// Search customer groups by merchantId and optional filters, with sorting, pagination
        /// </summary>
        public async Task<List<Tag<CustomerGroupData>>> SearchAsync(DbObjectId merchantId, string? searchTerm = null, bool? isActive = null, string sortBy = "Name", bool ascending = true, int skip = 0, int limit = 20)
        {
            var query = DbCentre.CustomerGroups.Where(g => g.OwnerMerchantId == merchantId);
            if (!string.IsNullOrEmpty(searchTerm))
                query = query.Where(g => g.Name.Contains(searchTerm) || (g.Description != null && g.Description.Contains(searchTerm)));
            if (isActive.HasValue)
                query = isActive.Value ? query.Where(g => g.Status == ObjectStatus.Active) : query.Where(g => g.Status != ObjectStatus.Active);
            switch (sortBy)
            {
                case "Name":
                    query = ascending ? query.OrderBy(g => g.Name) : query.OrderByDescending(g => g.Name);
                    break;
                case "Description":
                    query = ascending ? query.OrderBy(g => g.Description) : query.OrderByDescending(g => g.Description);
                    break;
                default:
                    // Any unrecognised sortBy, for example "Status", sorts by name ascending and
                    // ignores the ascending flag.
                    query = query.OrderBy(g => g.Name);
                    break;
            }
            // Skip and Take run after sorting, so skip 40 with limit 20 returns items 41 to 60 of
            // the ordered matches.
            var groups = await query.Skip(skip).Take(limit).ToListAsync();
            // A null result becomes an empty list, so callers can iterate without a null check.
            return groups ?? new List<Tag<CustomerGroupData>>();
        }

        /// <summary>
        /// Count customer groups by merchantId and optional filters
        /// </summary>
        public async Task<long> CountAsync(DbObjectId merchantId, string? searchTerm = null, bool? isActive = null)
        {
            // Uses the same merchant, term and active-state filters as SearchAsync so a count
            // matches the unpaged search result.
            var query = DbCentre.CustomerGroups.Where(g => g.OwnerMerchantId == merchantId);
            if (!string.IsNullOrEmpty(searchTerm))
                query = query.Where(g => g.Name.Contains(searchTerm) || (g.Description != null && g.Description.Contains(searchTerm)));
            if (isActive.HasValue)
                query = isActive.Value ? query.Where(g => g.Status == ObjectStatus.Active) : query.Where(g => g.Status != ObjectStatus.Active);
            // No sort or paging is applied, so the count covers every match; for example, 45
            // matches with limit 20 means three pages of SearchAsync.
            return await query.CountAsync();
        }

        /// <summary>
        /// Get all customer groups by merchantId
        /// </summary>
        public async Task<List<Tag<CustomerGroupData>>> GetByMerchantAsync(DbObjectId merchantId)
        {
            var groups = await DbCentre.CustomerGroups.Where(g => g.OwnerMerchantId == merchantId).ToListAsync();
            return groups ?? new List<Tag<CustomerGroupData>>();
        }

        /// <summary>
        /// Get a customer group by name and merchantId
        /// </summary>
        public async Task<Tag<CustomerGroupData>> GetByNameAsync(string name, DbObjectId merchantId)
        {
            // The name must match exactly, unlike the substring search in SearchAsync.
            return await DbCentre.CustomerGroups
                .Where(g => g.Name == name && g.OwnerMerchantId == merchantId)
                .FetchAsync();
        }

    }
}
