/*
 * Tests the document template and PDF generation result repositories. Template tests cover system
 * templates against a merchant's own, lookups by name and type, a usage counter and a delete that
 * refuses system templates. PDF jobs are created queued with start times a minute apart, then
 * moved through retrying, completed and dead-lettered states. Statistics and cleanup are checked
 * against totals worked out from those steps.
 */
using TorroZo.Common.Documents;
using TorroZo.Data.Repositories.Documents;

namespace TorroZo.Data.Repositories.Tests.Documents;

public class DocumentRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private static readonly DbObjectId Merchant = DbObjectId.NewId();

    [Fact]
    public async Task TemplatesAreFoundByNameAndTypeWithSystemTemplatesFirst()
    {
        var repository = new DocumentTemplateRepository(_core);
        var system = await repository.CreateAsync(new DocumentTemplate
            { Name = "invoice", DocumentType = PdfDocumentType.Invoice, Status = EntityStatus.Active, IsSystemTemplate = true });
        var own = await repository.CreateAsync(new DocumentTemplate
            { Name = "invoice", DocumentType = PdfDocumentType.Invoice, Status = EntityStatus.Active, OwnerMerchantId = Merchant });
        await repository.CreateAsync(new DocumentTemplate
            { Name = "receipt", DocumentType = PdfDocumentType.Receipt, Status = EntityStatus.Active, IsSystemTemplate = true });

        // Two templates are named "invoice"; the lookup by name returns the system one.
        Assert.Equal(system.Id, (await repository.GetByNameAsync("invoice")).Id);
        // The system template comes first, then the merchant's own.
        Assert.Equal([system.Id, own.Id], (await repository.GetByDocumentTypeAsync(PdfDocumentType.Invoice, Merchant)).Select(t => t.Id));
        Assert.Equal(["invoice", "receipt"], (await repository.GetSystemTemplatesAsync()).Select(t => t.Name));
        // Only the merchant's own template; system templates here have no owner.
        Assert.Equal(own.Id, (await repository.GetByMerchantIdAsync(Merchant)).Single().Id);

        await repository.IncrementUsageAsync(own.Id);
        await repository.IncrementUsageAsync(own.Id);
        var used = await repository.GetByIdAsync(own.Id);
        // Two increments give two uses and set LastUsedUtc.
        Assert.Equal(2, used.UsageCount);
        Assert.NotNull(used.LastUsedUtc);

        // A system template refuses deletion.
        Assert.False(await repository.DeleteAsync(system.Id));
        Assert.True(await repository.DeleteAsync(own.Id));
        Assert.Null(await repository.GetByIdAsync(own.Id));
    }

    [Fact]
    public async Task PdfJobsMoveThroughTheirStatusesAndAddUpToStatistics()
    {
        var repository = new PdfGenerationResultRepository(_core);
        var start = DateTime.UtcNow.AddMinutes(-10);
        // Local factory for jobs: all queued under one correlation id, each starting a given
        // number of minutes after start.
        PdfGenerationResult Job(string id, int minute) => new()
            { JobId = id, CorrelationId = "batch", OwnerMerchantId = Merchant, Status = PdfGenerationStatus.QUEUED, StartedAtUtc = start.AddMinutes(minute) };
        var first = await repository.CreateAsync(Job("j1", 1));
        var second = await repository.CreateAsync(Job("j2", 2));
        var third = await repository.CreateAsync(Job("j3", 3));
        // Queued jobs come out in start order.
        Assert.Equal(["j1", "j2", "j3"], (await repository.GetPendingJobsAsync()).Select(j => j.JobId));

        second.Status = PdfGenerationStatus.RETRYING;
        await repository.UpdateAsync(second);
        // A retrying job still counts as pending; the limit of 2 cuts off j3.
        Assert.Equal(["j1", "j2"], (await repository.GetPendingJobsAsync(2)).Select(j => j.JobId));

        foreach (var (job, size) in new[] { (first, 100L), (third, 300L) })
        {
            job.Status = PdfGenerationStatus.COMPLETED;
            job.CompletedAtUtc = DateTime.UtcNow;
            // Gives durations of 200 and 600 ms and file sizes of 100 and 300 bytes.
            job.DurationMs = size * 2;
            job.FileSizeBytes = size;
            await repository.UpdateAsync(job);
        }
        second.Status = PdfGenerationStatus.DEAD_LETTERED;
        await repository.UpdateAsync(second);

        Assert.Equal(PdfGenerationStatus.COMPLETED, (await repository.GetByJobIdAsync("j3"))!.Status);
        // The failed-jobs list includes the dead-lettered j2.
        Assert.Equal(["j2"], (await repository.GetFailedJobsAsync(Merchant)).Select(j => j.JobId));
        // Completed jobs come back with the latest start first.
        Assert.Equal(["j3", "j1"], (await repository.GetByMerchantIdAsync(Merchant, PdfGenerationStatus.COMPLETED)).Select(j => j.JobId));
        Assert.Equal(3, (await repository.GetByCorrelationIdAsync("batch")).Count);

        var stats = await repository.GetStatisticsAsync(start, DateTime.UtcNow);
        // FailedJobs is 0 because the dead-lettered job is counted on its own.
        Assert.Equal((3, 2, 0, 1), (stats.TotalJobs, stats.CompletedJobs, stats.FailedJobs, stats.DeadLetteredJobs));
        // Average duration is (200 + 600) / 2 = 400 ms; total size is 100 + 300 = 400 bytes.
        Assert.Equal((400.0, 400L), (stats.AverageDurationMs, stats.TotalFileSizeBytes));

        // A cutoff one second ahead removes the two completed jobs, and the dead-lettered one
        // stays.
        Assert.Equal(2, await repository.CleanupOldResultsAsync(DateTime.UtcNow.AddSeconds(1)));
        Assert.Null(await repository.GetByIdAsync(first.Id));
        Assert.NotNull(await repository.GetByIdAsync(second.Id));
    }
}
