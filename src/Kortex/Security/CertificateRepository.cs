/*
 * Stores certificates and the ACME account key. Certificate reads build field-name dictionaries
 * for DbCentre.Certificates.Query. All writes reach SaveAsync, which inserts or replaces by Id,
 * and the four create, update and store methods delegate to it unchanged. Some queries test an
 * "isActive" flag and others an Active status value, so a certificate can appear in one set and
 * not the other. The account key is kept in its own collection.
 */
using MongoDB.Driver;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Data.Repositories.Kortex.Security
{
    public class CertificateRepository : DataRepository, IOEliteDataRepository
    {
        public CertificateRepository(OeCore oeCore) : base(oeCore)
        {
        }

        /// <summary>
        /// Queries "_id" with no status filter, so deleted certificates are returned too.
        /// </summary>
        public async Task<Certificate?> GetByIdAsync(DbObjectId id)
        {
            var query = new Dictionary<string, object>
            {
                { "_id", id }
            };

            return await DbCentre.Certificates.Query(query).FirstOrDefaultAsync();
        }


        /// <summary>
        /// SaveAsync decides by Id, so a certificate passed here with a non-empty Id is replaced,
        /// not inserted. Likewise UpdateAsync inserts when the Id is empty.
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
            var query = new Dictionary<string, object>
            {
                {"isActive", true }
            };

            return await DbCentre.Certificates.Query(query).ToListAsync();
        }

        public async Task<Certificate?> GetCertificateByCommonNameAsync(string commonName)
        {
            var query = new Dictionary<string, object>
            {
                { "commonName", commonName },
                {"isActive", true }
            };

            // When several active certificates share the common name, whichever the query returns
            // first is used.
            return await DbCentre.Certificates.Query(query).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Matches Active status and a "validTo" at or before the threshold; a certificate with no
        /// "validTo" field is not returned.
        /// </summary>
        public async Task<List<Certificate>> GetExpiringCertificatesAsync(DateTime thresholdDate)
        {
            var query = new Dictionary<string, object>
            {
                { "status", (int)EntityStatus.Active },
                { "validTo", new Dictionary<string, object> { { "$lte", thresholdDate } } }
            };

            return await DbCentre.Certificates.Query(query).ToListAsync();
        }

        /// <summary>
        /// A certificate with an empty Id gets an Id and both timestamps before insert. An existing
        /// one is replaced whole by Id with only UpdatedAt refreshed, and nothing is written if
        /// that Id is not stored.
        /// </summary>
        public async Task<Certificate> SaveAsync(Certificate certificate)
        {
            var collection = DbCentre.GetCollection<Certificate>();
            
            if (certificate.Id.IsEmpty)
            {
                certificate.Id = DbObjectId.NewId();
                certificate.CreatedAt = DateTime.UtcNow;
                certificate.UpdatedAt = DateTime.UtcNow;
                await collection.InsertOneAsync(certificate);
            }
            else
            {
                certificate.UpdatedAt = DateTime.UtcNow;
                var filter = Builders<Certificate>.Filter.Eq(z => z.Id, certificate.Id);
                await collection.ReplaceOneAsync(filter, certificate);
            }
            return certificate;
        }

        /// <summary>
        /// Tests "expiresAt" where GetExpiringCertificatesAsync tests "validTo", so the two can
        /// return different sets. A certificate lacking "expiresAt" is not returned.
        /// </summary>
        public async Task<List<Certificate>> GetCertificatesNeedingRenewalAsync(DateTime renewalThreshold)
        {
            var query = new Dictionary<string, object>
            {
                { "status", (int)EntityStatus.Active },
                { "expiresAt", new Dictionary<string, object> { { "$lte", renewalThreshold } } }
            };

            return await DbCentre.Certificates.Query(query).ToListAsync();
        }
        
        /// <summary>
        /// Filters on status, not on the "isActive" flag that GetActiveCertificatesAsync uses.
        /// </summary>
        public async Task<List<Certificate>> GetActiveCertificatesForCacheAsync()
        {
            var query = new Dictionary<string, object>
            {
                { "status", (int)EntityStatus.Active }
            };

            return await DbCentre.Certificates.Query(query).ToListAsync();
        }
        
        /// <summary>
        /// Leaves exactly one active key. The delete runs before the insert because inserting first
        /// would let the delete remove the new key as well.
        /// </summary>
        public async Task StoreAcmeAccountKeyAsync(byte[] keyData)
        {
            var collection = DbCentre.GetCollection<AcmeAccountKey>();
            
            var accountKey = new AcmeAccountKey
            {
                Id = DbObjectId.NewId(),
                KeyData = keyData,
                CreatedAt = DateTime.UtcNow,
                IsActive = true
            };

            // Delete existing active keys
            await collection.DeleteManyAsync(Builders<AcmeAccountKey>.Filter.Eq(k => k.IsActive, true));
            
            // Insert new key
            await collection.InsertOneAsync(accountKey);
        }

        public async Task<byte[]?> GetAcmeAccountKeyAsync()
        {
            var collection = DbCentre.GetCollection<AcmeAccountKey>();
            var filter = Builders<AcmeAccountKey>.Filter.Eq(k => k.IsActive, true);
            
            // Returns the stored key bytes, or null when no active key exists.
            var accountKey = await collection.Find(filter).FirstOrDefaultAsync();
            return accountKey?.KeyData;
        }
        
        public async Task StoreCertificateAsync(Certificate certificate)
        {
            await SaveAsync(certificate);
        }

        public async Task UpdateCertificateAsync(Certificate certificate)
        {
            await SaveAsync(certificate);
        }
    }

    /// <summary>
    /// Account-key document. IsActive marks the key that GetAcmeAccountKeyAsync returns and that
    /// StoreAcmeAccountKeyAsync deletes before inserting a new one.
    /// </summary>
    public class AcmeAccountKey : BaseEntity
    {
        public byte[] KeyData { get; set; } = Array.Empty<byte>();
        public DateTime CreatedAt { get; set; }
        public bool IsActive { get; set; }
    }
}
