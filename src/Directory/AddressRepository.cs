/*
 * Stores and reads address records in a MongoDB collection, scoped by merchant. Each method checks
 * its ids first and returns null, an empty list or false without querying when one is empty. List
 * lookups filter by owner and merchant and return the newest first by CreatedOnUtc. CreateAsync
 * gives an address its id, which SaveAsync requires before it will write.
 */
using MongoDB.Driver;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Directory;

public class AddressRepository : DataRepository
{
	public AddressRepository(OeCore oeCore)
		: base(oeCore)
	{
	}

	public async Task<Address> GetByIdAsync(DbObjectId addressId)
	{
		if (addressId.IsNullOrEmpty())
			return null;

		return await DbCentre.Addresses.Where(a => a.Id == addressId)
			.FetchAsync();
	}

	public async Task<List<Address>> GetByContactIdAsync(DbObjectId contactId, DbObjectId merchantId)
	{
		if (contactId.IsNullOrEmpty() || merchantId.IsNullOrEmpty())
			return [];

		return await DbCentre.Addresses.Where(a =>
				a.OwnerContactId == contactId &&
				a.OwnerMerchantId == merchantId)
			.OrderByDescending(a => a.CreatedOnUtc)
			.ToListAsync();
	}

	public async Task<List<Address>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
	{
		if (customerId.IsNullOrEmpty() || merchantId.IsNullOrEmpty())
			return [];

		return await DbCentre.Addresses.Where(a =>
				a.OwnerCustomerId == customerId &&
				a.OwnerMerchantId == merchantId)
			.OrderByDescending(a => a.CreatedOnUtc)
			.ToListAsync();
	}

	public async Task<List<Address>> GetByPurposeAsync(DbObjectId ownerId, AddressPurpose purpose,
		DbObjectId merchantId)
	{
		if (ownerId.IsNullOrEmpty() || merchantId.IsNullOrEmpty())
			return [];

		var query = DbCentre.Addresses.Where(a =>
			a.OwnerMerchantId == merchantId &&
			a.AddressPurpose == purpose);

		// One owner id is matched against both the contact and the customer owner fields, so it
		// finds addresses of either kind for that purpose.
		return await query.Where(a => a.OwnerContactId == ownerId || a.OwnerCustomerId == ownerId)
			.OrderByDescending(a => a.CreatedOnUtc)
			.ToListAsync();
	}

	public async Task<Address> CreateAsync(Address address)
	{
		if (address is null)
			return null;

		// Any id or creation time the caller set is overwritten, and the same object comes back
		// with both filled in.
		address.Id = DbObjectId.NewId();
		address.CreatedOnUtc = DateTime.UtcNow;

		await DbCentre.GetCollection<Address>().InsertOneAsync(address);
		return address;
	}

	public async Task<Address> SaveAsync(Address address)
	{
		if (address is null || address.Id.IsNullOrEmpty())
			return null;

		var collection = DbCentre.GetCollection<Address>();
		var filter = Builders<Address>.Filter.Eq(a => a.Id, address.Id);
		// With upsert, saving an id not yet stored inserts the address. Unlike CreateAsync, this
		// never sets CreatedOnUtc.
		var options = new ReplaceOptions { IsUpsert = true };

		await collection.ReplaceOneAsync(filter, address, options);
		return address;
	}

	public async Task<bool> DeleteAsync(DbObjectId addressId)
	{
		if (addressId.IsNullOrEmpty())
			return false;

		var collection = DbCentre.GetCollection<Address>();
		var filter = Builders<Address>.Filter.Eq(a => a.Id, addressId);

		var result = await collection.DeleteOneAsync(filter);
		// False covers both an empty id and an id that matched no document.
		return result.DeletedCount > 0;
	}

	public async Task<bool> ExistsAsync(DbObjectId addressId, DbObjectId merchantId)
	{
		if (addressId.IsNullOrEmpty() || merchantId.IsNullOrEmpty())
			return false;

		// The merchant must match too, so an address stored under another merchant counts as
		// absent.
		return await DbCentre.Addresses.Where(a => a.Id == addressId && a.OwnerMerchantId == merchantId).AnyAsync();
	}
}
