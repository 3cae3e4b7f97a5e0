/*
 * Stores and queries Customer documents in MongoDB, with lookups by email, search, count and
 * listing all limited to one merchant. Writes go through SaveAsync, a whole-document upsert keyed
 * on Id, which CreateAsync calls after assigning a new id. SearchAsync and CountAsync build the
 * same merchant, text and business-type filters, so a page and its total agree only while both
 * filter blocks stay identical. Reads use DbCentre.Customers queries, while saves and deletes use
 * the collection with driver filter builders.
 */
using MongoDB.Driver;
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Core.Accounts;

public class CustomerRepository(OeCore oeCore) : DataRepository(oeCore)
{
   public async Task<Customer> CreateAsync(Customer customer)
   {
      // Any existing Id is overwritten, so CreateAsync always upserts under a new id instead of
      // replacing the document with the old id.
      customer.Id = DbObjectId.NewId();
      return await SaveAsync(customer);
   }

   public async Task<Customer?> GetByIdAsync(DbObjectId customerId)
   {
      return await DbCentre.Customers
                .Where(c => c.Id == customerId)
                .FetchAsync();
   }

   public async Task<Customer> SaveAsync(Customer customer)
   {
      var collection = DbCentre.GetCollection<Customer>();

      // An Empty id gets a fresh one here. Any other id is kept, and the upsert then creates the
      // document if no match exists.
      if (customer.Id == DbObjectId.Empty)
      {
         customer.Id = DbObjectId.NewId();
      }

      var filter = Builders<Customer>.Filter.Eq(c => c.Id, customer.Id);
      var options = new ReplaceOptions { IsUpsert = true };

      // The replace swaps the whole stored document, so fields unset on the passed object are
      // stored unset rather than merged. The write result is not checked.
      await collection.ReplaceOneAsync(filter, customer, options);

      return customer;
   }

   public async Task<Customer?> GetByEmailAsync(string email, DbObjectId merchantId)
   {
      // Both conditions are equality tests, so the same email under another merchant does not
      // match.
      return await DbCentre.Customers
                .Where(c => c.PrimaryEmail == email && c.OwnerMerchantId == merchantId)
                .FetchAsync();
   }

   public async Task<bool> DeleteAsync(DbObjectId customerId)
   {
      var collection = DbCentre.GetCollection<Customer>();
      var filter = Builders<Customer>.Filter.Eq(c => c.Id, customerId);
      var result = await collection.DeleteOneAsync(filter);
      // A missing id returns false rather than throwing.
      return result.DeletedCount > 0;
   }

   public async Task<List<Customer>> SearchAsync(DbObjectId merchantId,
                                                 string? searchTerm        = null,
                                                 CustomerBusinessType? businessType = null,
                                                 string sortBy             = "CreatedOnUtc",
                                                 bool ascending            = false,
                                                 int skip                  = 0,
                                                 int limit                 = 20)
   {
      var query = DbCentre.Customers
                          .Where(c => c.OwnerMerchantId == merchantId);

      // A null or empty term skips text filtering. Otherwise the term matches as a substring of
      // the name or of any non-null email, phone or city.
      if (!string.IsNullOrEmpty(searchTerm))
      {
         query = query.Where(c => c.Name.Contains(searchTerm)
                               || (c.PrimaryEmail != null && c.PrimaryEmail.Contains(searchTerm))
                               || (c.OfficePhone != null && c.OfficePhone.Contains(searchTerm))
                               || (c.City != null && c.City.Contains(searchTerm)));
      }

      if (businessType.HasValue)
      {
         query = query.Where(c => c.BusinessType == businessType.Value);
      }

      // An unknown sortBy value falls back to newest first and ignores ascending. For example,
      // "City" with ascending true still sorts CreatedOnUtc descending.
      query = sortBy switch
      {
         "Name"          => ascending ? query.OrderBy(c => c.Name) : query.OrderByDescending(c => c.Name),
         "PrimaryEmail"  => ascending ? query.OrderBy(c => c.PrimaryEmail) : query.OrderByDescending(c => c.PrimaryEmail),
         "CreatedOnUtc"  => ascending ? query.OrderBy(c => c.CreatedOnUtc) : query.OrderByDescending(c => c.CreatedOnUtc),
         _               => query.OrderByDescending(c => c.CreatedOnUtc)
      };

      // Paging applies after sorting. With skip 40 and limit 20, this returns items 41 to 60,
      // which is the third page of 20.
      return await query.Skip(skip).Take(limit).ToListAsync() ?? new List<Customer>();
   }

   public async Task<long> CountAsync(DbObjectId merchantId,
                                       string? searchTerm                = null,
                                       CustomerBusinessType? businessType = null)
   {
      var query = DbCentre.Customers
                          .Where(c => c.OwnerMerchantId == merchantId);

      // This filter must match SearchAsync exactly, or the totals will disagree with the paged
      // results.
      if (!string.IsNullOrEmpty(searchTerm))
      {
         query = query.Where(c => c.Name.Contains(searchTerm)
                               || (c.PrimaryEmail != null && c.PrimaryEmail.Contains(searchTerm))
                               || (c.OfficePhone != null && c.OfficePhone.Contains(searchTerm))
                               || (c.City != null && c.City.Contains(searchTerm)));
      }

      if (businessType.HasValue)
      {
         query = query.Where(c => c.BusinessType == businessType.Value);
      }

      return await query.CountAsync();
   }

   public async Task<List<Customer>> GetByMerchantAsync(DbObjectId merchantId)
   {
      // Returns all of the merchant's customers, without paging or ordering.
      return await DbCentre.Customers
                .Where(c => c.OwnerMerchantId == merchantId)
                .ToListAsync() ?? new List<Customer>();
   }
}
