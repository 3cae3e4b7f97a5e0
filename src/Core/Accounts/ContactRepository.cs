/*
 * Reads and writes Contact documents in MongoDB through DbCentre. SaveAsync is the single upsert
 * path, and CreateContactAsync also goes through it.
 */
using System;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Core;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Global;
using TorroZo.Common.Global.Utils;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.Utils;

namespace TorroZo.Data.Repositories.Core.Accounts;

public class ContactRepository : DataRepository
{
    public ContactRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Matches only on ContactIdQuery and returns null when no contact has that id.
    /// </summary>
    public async Task<Contact> GetContactAsync(ContactQuery query)
    {
        return await DbCentre.Contacts
            .Where(p => p.Id == query.ContactIdQuery)
            .FirstOrDefaultAsync();
    }

    public async Task<Contact> CreateContactAsync(Contact contact)
    {
        // Always assigns a new id, so creation never replaces an existing contact.
        contact.Id = DbObjectId.NewId();
        return await SaveAsync(contact);
    }

    public async Task<Contact> SaveAsync(Contact contact)
    {
        var collection = DbCentre.GetCollection<Contact>();
        
        // Handle ID properly for MongoDB storage
        if (contact.Id == DbObjectId.Empty)
        {
            // An unset id gets a new one, so the upsert inserts instead of matching on an empty
            // id. A set id replaces that record, or inserts it if it is absent.
            contact.Id = DbObjectId.NewId();
        }
        
        var filter = Builders<Contact>.Filter.Eq(p => p.Id, contact.Id);
        var options = new ReplaceOptions { IsUpsert = true };
        
        await collection.ReplaceOneAsync(filter, contact, options);
        return contact;
    }
}
