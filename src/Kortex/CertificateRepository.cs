/*
 * Reads and writes certificate records in the Kortex certificate collection. Queries filter on
 * status, common name or expiry date. All writes go through SaveAsync, which inserts or replaces
 * depending on whether the certificate already has an id, and stamps the timestamps.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.Security;
using TorroZo.Restme;

namespace TorroZo.Data.Repositories.Kortex;

public class CertificateRepository : DataRepository, IOEliteDataRepository
{
    public CertificateRepository(OeCore oeCore) : base(oeCore)
    {
    }
    
    public async Task<Certificate?> GetByIdAsync(RestmeObjectId id)
    {
        var filter = new Dictionary<string, object>
        {
            ["_id"] = id
        };
        return await DbCentre.KortexCertificates.Query(filter)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Create and update both delegate to SaveAsync, so the id on the object decides whether a
    /// record is inserted or replaced, not the method that was called.
    /// </summary>
    public async Task CreateAsync(Certificate certificate)
    {
        await SaveAsync(certificate);
    }

    public async Task UpdateAsync(Certificate certificate)
    {
        await SaveAsync(certificate);
    }
    
    public async Task<List<Certificate>> GetActiveCertificatesAsync()
    {
        var filter = new Dictionary<string, object>
        {
            ["status"] = (int)EntityStatus.Active
        };
        return await DbCentre.KortexCertificates.Query(filter).ToListAsync();
    }
    
    public async Task<Certificate?> GetCertificateByCommonNameAsync(string commonName)
    {
        var filter = new Dictionary<string, object>
        {
            ["commonName"] = commonName,
            ["status"] = (int)EntityStatus.Active
        };
        return await DbCentre.KortexCertificates.Query(filter)
            .FirstOrDefaultAsync();
    }
    
    public async Task<List<Certificate>> GetExpiringCertificatesAsync(DateTime thresholdDate)
    {
        // Uses less-than-or-equal, so active certificates that expired before the threshold are
        // returned along with those expiring on or just before it.
        var filter = new Dictionary<string, object>
        {
            ["status"] = (int)EntityStatus.Active,
            ["validTo"] = new Dictionary<string, object> { ["$lte"] = thresholdDate }
        };
        return await DbCentre.KortexCertificates.Query(filter).ToListAsync();
    }

    public async Task<Certificate> SaveAsync(Certificate certificate)
    {
        var collection = DbCentre.GetCollection<Certificate>();

        // An empty id marks a new certificate. It gets a fresh id and identical CreatedAt and
        // UpdatedAt values before it is inserted.
        if (certificate.Id.IsEmpty)
        {
            certificate.Id = RestmeObjectId.NewId();
            certificate.CreatedAt = DateTime.UtcNow;
            certificate.UpdatedAt = DateTime.UtcNow;
            await collection.InsertOneAsync(certificate);
        }
        else
        {
            certificate.UpdatedAt = DateTime.UtcNow;
            var filter = Builders<Certificate>.Filter.Eq(x => x.Id, certificate.Id);
            // Replaces the whole document by id without upsert, so nothing is written if no record
            // has this id. CreatedAt survives only if the passed object still carries it.
            await collection.ReplaceOneAsync(filter, certificate);
        }

        return certificate;
    }
}
