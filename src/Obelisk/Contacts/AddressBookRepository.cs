/*
 * Reads and writes address book documents in one collection reached through DbCentre, with each
 * method building a fresh MongoQuery over it. Lookups compare the string form of the stored Id or
 * UserId with the string passed in. Create and Update stamp timestamps and a new Etag on the
 * passed object before writing, so the caller's instance holds the written values afterward. Every
 * data method catches all exceptions and returns null, an empty list or false, so a storage
 * failure looks the same to the caller as a miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Contacts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Contacts;

/// <summary>
/// Repository for AddressBook data access operations
/// </summary>
public class AddressBookRepository : DataRepository
{
	public AddressBookRepository(OeCore oeCore) : base(oeCore) { }

	/// <summary>
	/// Gets an address book by ID
	/// </summary>
	public async Task<AddressBook> GetByIdAsync(string id, CancellationToken cancellationToken = default)
	{
		try
		{
			var query = new MongoQuery<AddressBook>(DbCentre.GetCollection<AddressBook>());
			return await query.Query(a => a.Id.ToString() == id).FirstOrDefaultAsync();
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Gets all address books for a user
	/// </summary>
	public async Task<List<AddressBook>> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
	{
		try
		{
			var query = new MongoQuery<AddressBook>(DbCentre.GetCollection<AddressBook>());
			return await query.Query(a => a.UserId.ToString() == userId).ToListAsync();
		}
		catch (Exception)
		{
			return new List<AddressBook>();
		}
	}

	/// <summary>
	/// Gets the default address book for a user
	/// </summary>
	public async Task<AddressBook> GetDefaultAddressBookAsync(string userId, CancellationToken cancellationToken = default)
	{
		try
		{
			var query = new MongoQuery<AddressBook>(DbCentre.GetCollection<AddressBook>());
			// Nothing in this class clears IsDefault on a user's other books, so when several
			// carry the flag the first match the query returns is used.
			return await query.Query(a => a.UserId.ToString() == userId && a.IsDefault).FirstOrDefaultAsync();
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Creates a new address book
	/// </summary>
	public async Task<bool> CreateAsync(AddressBook addressBook, CancellationToken cancellationToken = default)
	{
		try
		{
			addressBook.CreatedOnUtc = DateTime.UtcNow;
			addressBook.ModifiedOnUtc = DateTime.UtcNow;
			// Etag is renewed on every create and update, while SyncToken is set only here and
			// UpdateAsync leaves the stored value alone.
			addressBook.Etag = Guid.NewGuid().ToString();
			addressBook.SyncToken = Guid.NewGuid().ToString();

			await DbCentre.GetCollection<AddressBook>().InsertOneAsync(addressBook, cancellationToken: cancellationToken);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Updates an existing address book
	/// </summary>
	public async Task<bool> UpdateAsync(AddressBook addressBook, CancellationToken cancellationToken = default)
	{
		try
		{
			addressBook.ModifiedOnUtc = DateTime.UtcNow;
			addressBook.Etag = Guid.NewGuid().ToString();

			// Keys are the stored field names, and only these eight are written, so UserId,
			// CreatedOnUtc and SyncToken keep their stored values.
			var updateData = new Dictionary<string, object>
			{
				["name"] = addressBook.Name,
				["description"] = addressBook.Description,
				["color"] = addressBook.Color,
				["is_default"] = addressBook.IsDefault,
				["is_public"] = addressBook.IsPublic,
				["is_read_only"] = addressBook.IsReadOnly,
				["modified_on_utc"] = addressBook.ModifiedOnUtc,
				["etag"] = addressBook.Etag
			};

			var query = new MongoQuery<AddressBook>(DbCentre.GetCollection<AddressBook>());
			// Unlike the lookups, this matches on Id directly rather than on its string form.
			var result = await query.Query(a => a.Id == addressBook.Id).UpdateOneAsync(updateData);

			// An id that matches no document gives a count of zero, so the method returns false
			// just as it does on an exception.
			return result.ModifiedCount > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Deletes an address book
	/// </summary>
	public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
	{
		try
		{
			var query = new MongoQuery<AddressBook>(DbCentre.GetCollection<AddressBook>());
			var result = await query.Query(a => a.Id.ToString() == id).DeleteOneAsync();
			// False covers both an id that matched nothing and a delete that threw.
			return result.DeletedCount > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Checks if an address book exists
	/// </summary>
	public async Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default)
	{
		try
		{
			var query = new MongoQuery<AddressBook>(DbCentre.GetCollection<AddressBook>());
			// AnyAsync answers from the match without loading the document, unlike GetByIdAsync.
			return await query.Query(a => a.Id.ToString() == id).AnyAsync();
		}
		catch (Exception)
		{
			return false;
		}
	}
}
