/*
 * Stores and reads contact records in a MongoDB collection taken from DbCentre, using soft
 * deletion. Every read, existence check and count skips records whose IsDeleted flag is set, and
 * DeleteAsync sets that flag through UpdateAsync instead of removing the document. Ids and address
 * book ids arrive as strings and are matched against the stored values' ToString form inside each
 * query. Every method catches any exception and returns null, an empty list, false or zero, so a
 * caller cannot tell a failure from a missing match.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Contacts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Contacts;

/// <summary>
/// DbCentre, which every method uses to reach the contact collection, comes from the DataRepository
/// base built from oeCore.
/// </summary>
public class ContactRepository(OeCore oeCore) : DataRepository(oeCore)
{
    public async Task<Contact> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // The stored Id is turned into a string for the comparison, so id must be in that same
            // string form to match.
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>())
                .Query(c => c.Id.ToString() == id && !c.IsDeleted).FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            // Returns null both on failure and when no live contact has that id.
            return null;
        }
    }


    public async Task<Contact> GetByUidAsync(string uid, string addressBookId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A Uid is looked up within one address book only, so the same Uid in another book
            // does not match.
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>())
                .Query(c => c.Uid == uid && c.AddressBookId.ToString() == addressBookId && !c.IsDeleted)
                .FirstOrDefaultAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }


    public async Task<List<Contact>> GetByAddressBookIdAsync(string addressBookId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns every live contact in the book as one list, with no paging.
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>()).Query(
                c => c.AddressBookId.ToString() == addressBookId && !c.IsDeleted).ToListAsync();
        }
        catch (Exception)
        {
            return [];
        }
    }


    public async Task<List<Contact>> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>())
                .Query(c => c.UserId.ToString() == userId && !c.IsDeleted)
                .ToListAsync();
        }
        catch (Exception)
        {
            return [];
        }
    }


    public async Task<List<Contact>> SearchContactsAsync(string addressBookId, string searchTerm,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The term is lowercased once, and each field is lowercased inside the predicate, so
            // matching ignores case. For example, "ANN" finds a first name of "Joanna". A null
            // term throws here, and the catch turns that into an empty list.
            var lowerSearchTerm = searchTerm.ToLowerInvariant();
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>()).Query(c =>
                    c.AddressBookId.ToString() == addressBookId && !c.IsDeleted &&
                    (c.FirstName.ToLower().Contains(lowerSearchTerm) ||
                     c.LastName.ToLower().Contains(lowerSearchTerm) ||
                     c.Email.ToLower().Contains(lowerSearchTerm) ||
                     c.Company.ToLower().Contains(lowerSearchTerm))).ToListAsync();
        }
        catch (Exception)
        {
            return [];
        }
    }


    public async Task<List<Contact>> GetContactsByEmailAsync(string email, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Email uses plain equality, unlike the lowercased substring match in
            // SearchContactsAsync.
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>()).Query(c =>
                    c.Email == email && c.UserId.ToString() == userId && !c.IsDeleted).ToListAsync();
        }
        catch (Exception)
        {
            return [];
        }
    }


    public async Task<bool> CreateAsync(Contact contact, CancellationToken cancellationToken = default)
    {
        try
        {
            // Each timestamp reads the clock separately, so the three values can differ slightly.
            contact.CreatedOnUtc = DateTime.UtcNow;
            contact.ModifiedOnUtc = DateTime.UtcNow;
            contact.LastModified = DateTime.UtcNow;
            // A fresh Guid etag marks this version of the record; UpdateAsync and DeleteAsync
            // replace it on every write.
            contact.Etag = Guid.NewGuid().ToString();

            // Generate UID if not provided
            if (string.IsNullOrEmpty(contact.Uid))
            {
                // A Uid the caller supplies is kept, and no duplicate check is made here;
                // ExistsByUidAsync performs that check.
                contact.Uid = Guid.NewGuid().ToString();
            }

            // An insert failure, such as a rejected duplicate key, is caught below and reported as
            // false.
            await DbCentre.GetCollection<Contact>().InsertOneAsync(contact, cancellationToken: cancellationToken);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }


    public async Task<bool> UpdateAsync(Contact contact, CancellationToken cancellationToken = default)
    {
        try
        {
            // The passed object is changed before the write, so it carries the new values even if
            // the update then fails.
            contact.ModifiedOnUtc = DateTime.UtcNow;
            contact.LastModified = DateTime.UtcNow;
            contact.Etag = Guid.NewGuid().ToString();

            // The match is on Id alone, with no IsDeleted filter, so deleted records can still be
            // updated. Only the listed stored fields are written, so Uid, AddressBookId, UserId
            // and CreatedOnUtc stay as they were.
            var updateResult = await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>())
                .Query(c => c.Id == contact.Id)
                .UpdateOneAsync(new Dictionary<string, object>
                {
                    { "first_name", contact.FirstName },
                    { "last_name", contact.LastName },
                    { "email", contact.Email },
                    { "phone", contact.Phone },
                    { "company", contact.Company },
                    { "title", contact.Title },
                    { "address", contact.Address },
                    { "city", contact.City },
                    { "state", contact.State },
                    { "postal_code", contact.PostalCode },
                    { "country", contact.Country },
                    { "website", contact.Website },
                    { "notes", contact.Notes },
                    { "vcard_data", contact.VcardData },
                    { "modified_on_utc", contact.ModifiedOnUtc },
                    { "last_modified", contact.LastModified },
                    { "etag", contact.Etag },
                    { "is_deleted", contact.IsDeleted },
                    { "deleted_on_utc", contact.DeletedOnUtc }
                });

            // A new etag is written every time, so a matched document always counts as modified;
            // false here means no document had that Id.
            return updateResult.ModifiedCount > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }


    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Going through GetByIdAsync means a missing or already deleted contact returns false,
            // so a second delete of the same id fails.
            var contact = await GetByIdAsync(id, cancellationToken);
            if (contact is null) return false;

            contact.IsDeleted = true;
            contact.DeletedOnUtc = DateTime.UtcNow;
            contact.ModifiedOnUtc = DateTime.UtcNow;
            contact.LastModified = DateTime.UtcNow;
            contact.Etag = Guid.NewGuid().ToString();

            // UpdateAsync writes the is-deleted and deleted-on fields with the others; it also
            // overwrites the etag set here with another new one.
            return await UpdateAsync(contact, cancellationToken);
        }
        catch (Exception)
        {
            return false;
        }
    }


    public async Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // AnyAsync reports whether at least one live contact has this id, without loading the
            // document.
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>())
                .Query(c => c.Id.ToString() == id && !c.IsDeleted).AnyAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }


    public async Task<bool> ExistsByUidAsync(string uid, string addressBookId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>()).Query(c =>
                c.Uid == uid && c.AddressBookId.ToString() == addressBookId && !c.IsDeleted).AnyAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }


    public async Task<int> GetContactCountAsync(string addressBookId, CancellationToken cancellationToken = default)
    {
        try
        {
            // CountAsync returns a long, which is cast to int for the caller.
            return (int)await new MongoQuery<Contact>(DbCentre.GetCollection<Contact>()).Query(c =>
                c.AddressBookId.ToString() == addressBookId && !c.IsDeleted).CountAsync();
        }
        catch (Exception)
        {
            // Zero is returned both on failure and for an empty or unknown address book.
            return 0;
        }
    }
}
