/*
 * Tests certificate queries for renewal, expiry, active listing and common-name lookup, and the
 * replace-on-store behaviour of the ACME account key. Repository is a property that builds a new
 * CertificateRepository over the shared _core on every access. Each call therefore sees only what
 * earlier calls wrote to the database, not state held in a repository instance.
 */
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class CertificateRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private CertificateRepository Repository => new(_core);

    /// <summary>
    /// IsActive is derived from the status, so a Deleted certificate is saved with IsActive false
    /// as well. ExpiresAt and ValidTo are set to the same moment.
    /// </summary>
    private Task<Certificate> SaveAsync(string name, int daysLeft, EntityStatus status = EntityStatus.Active) =>
        Repository.SaveAsync(new Certificate
        {
            CommonName = name, IsActive = status == EntityStatus.Active, Status = status,
            ExpiresAt = DateTime.UtcNow.AddDays(daysLeft), ValidTo = DateTime.UtcNow.AddDays(daysLeft)
        });

    [Fact]
    public async Task ActiveCertificatesDueWithinTheThresholdAreRenewedOrReportedExpiring()
    {
        var due = await SaveAsync("a.example.com", 10);
        await SaveAsync("b.example.com", 60);
        await SaveAsync("c.example.com", 5, EntityStatus.Deleted);
        // With a 30-day threshold, a (10 days) falls inside and b (60 days) outside. c (5 days) is
        // inside but Deleted, so both the renewal and the expiry query must return a alone.
        var threshold = DateTime.UtcNow.AddDays(30);

        Assert.Equal(due.Id, (await Repository.GetCertificatesNeedingRenewalAsync(threshold)).Single().Id);
        Assert.Equal(due.Id, (await Repository.GetExpiringCertificatesAsync(threshold)).Single().Id);
        Assert.Equal(2, (await Repository.GetActiveCertificatesAsync()).Count);
        Assert.Equal(2, (await Repository.GetActiveCertificatesForCacheAsync()).Count);
        Assert.Equal(due.Id, (await Repository.GetCertificateByCommonNameAsync("a.example.com"))!.Id);
        Assert.Null(await Repository.GetCertificateByCommonNameAsync("c.example.com"));
    }

    [Fact]
    public async Task StoringAnAcmeAccountKeyReplacesTheActiveOne()
    {
        // Before any store the key lookup returns null.
        Assert.Null(await Repository.GetAcmeAccountKeyAsync());
        await Repository.StoreAcmeAccountKeyAsync([1, 2]);
        await Repository.StoreAcmeAccountKeyAsync([3, 4]);

        Assert.Equal([3, 4], await Repository.GetAcmeAccountKeyAsync());
        // After two stores the collection must hold a single AcmeAccountKey document, so storing
        // replaces the earlier key instead of adding another.
        Assert.Equal(1, await new DbCentre(_core).GetCollection<AcmeAccountKey>().CountDocumentsAsync(_ => true));
    }
}
