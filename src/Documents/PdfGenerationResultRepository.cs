/*
 * Stores and queries PDF generation job records in one collection reached through DbCentre from
 * the DataRepository base. CreateAsync and UpdateAsync both go through SaveAsync, which upserts
 * the whole record. Lookups find a record by job id, record id or correlation id, list queued or
 * retrying jobs oldest first, and list failed or per-merchant jobs newest first. Statistics and
 * cleanup load the matching records into memory, then count, average or delete them one at a time.
 */
using MongoDB.Driver;
using TorroZo.Common.Documents;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Documents;

public class PdfGenerationResultRepository: DataRepository
{
    public PdfGenerationResultRepository(OeCore oeCore) : base(oeCore)
    {
    }

    /// <summary>
    /// Create and persist a PDF generation result
    /// </summary>
    public async Task<PdfGenerationResult> CreateAsync(PdfGenerationResult result)
    {
        // Any id the caller set is discarded and a fresh one assigned, so use UpdateAsync to keep
        // an existing id.
        result.Id = DbObjectId.NewId();
        return await SaveAsync(result);
    }

    private async Task<PdfGenerationResult> SaveAsync(PdfGenerationResult result)
    {
        // A record reaching UpdateAsync without an id is given a new one before the upsert.
        if (result.Id == DbObjectId.Empty)
            result.Id = DbObjectId.NewId();

        // upsert the document directly into the collection
        await DbCentre.PdfGenerationResults.ReplaceAsync(result, upsert: true);
        // Returns the same instance that was passed in, with its id possibly filled in.
        return result;
    }
    public async Task<PdfGenerationResult?> GetByJobIdAsync(string jobId)
    {
        // No ordering is applied, so if several records share a JobId the one returned is
        // whichever the query yields first; null when none match.
        return await DbCentre.PdfGenerationResults
                                    .Where(r => r.JobId == jobId)
                                    .FirstOrDefaultAsync();
    }

    public async Task<PdfGenerationResult?> GetByIdAsync(DbObjectId resultId)
    {
        return await DbCentre.PdfGenerationResults
                                        .Where(r => r.Id == resultId)
                                        .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Sorting by StartedAtUtc ascending puts the longest-waiting jobs first, and limit caps the
    /// batch at 100 by default.
    /// </summary>
    public async Task<List<PdfGenerationResult>> GetPendingJobsAsync(int limit = 100)
    {
        return await DbCentre.PdfGenerationResults
                                    .Where(r => r.Status == PdfGenerationStatus.QUEUED
                                             || r.Status == PdfGenerationStatus.RETRYING)
                                    .OrderBy(r => r.StartedAtUtc)
                                    .Take(limit)
                                    .ToListAsync();
    }

    public async Task<List<PdfGenerationResult>> GetFailedJobsAsync(DbObjectId? merchantId = null, int limit = 100)
    {
        var query = DbCentre.PdfGenerationResults
                                    .Where(r => r.Status == PdfGenerationStatus.FAILED
                                             || r.Status == PdfGenerationStatus.DEAD_LETTERED);

        // Without a merchant id, failed and dead-lettered jobs of every merchant are returned.
        if (merchantId.HasValue)
            query = query.Where(r => r.OwnerMerchantId == merchantId.Value);

        return await query.OrderByDescending(r => r.StartedAtUtc)
                          .Take(limit)
                          .ToListAsync();
    }

    /// <summary>
    /// Unlike the other list queries this one has no limit and returns every matching record.
    /// </summary>
    public async Task<List<PdfGenerationResult>> GetByCorrelationIdAsync(string correlationId)
    {
        return await DbCentre.PdfGenerationResults
                                    .Where(r => r.CorrelationId == correlationId)
                                    .OrderByDescending(r => r.StartedAtUtc)
                                    .ToListAsync();
    }

    public async Task<List<PdfGenerationResult>> GetByMerchantIdAsync(DbObjectId merchantId,
                                                                        PdfGenerationStatus? status = null,
                                                                        int limit                   = 100)
    {
        var query = DbCentre.PdfGenerationResults
                                    .Where(r => r.OwnerMerchantId == merchantId);

        // A null status keeps records in every status.
        if (status.HasValue)
            query = query.Where(r => r.Status == status.Value);

        return await query.OrderByDescending(r => r.StartedAtUtc)
                          .Take(limit)
                          .ToListAsync();
    }

    /// <summary>
    /// SaveAsync returns its input, so the result is the same object that was passed in.
    /// </summary>
    public async Task<PdfGenerationResult?> UpdateAsync(PdfGenerationResult result)
    {
        return await SaveAsync(result);
    }

    public async Task<PdfGenerationStatistics> GetStatisticsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Both bounds are inclusive, and every record in the range is loaded into memory before
        // counting.
        var jobs = await DbCentre.PdfGenerationResults
                                    .Where(r => r.StartedAtUtc >= fromUtc && r.StartedAtUtc <= toUtc)
                                    .ToListAsync();

        var completedJobs = jobs.Where(r => r.Status == PdfGenerationStatus.COMPLETED).ToList();

        // The average covers completed jobs only and is 0 when there are none, since Average
        // throws on an empty list; for durations 200 and 400 it is 300. A missing file size counts
        // as 0.
        return new PdfGenerationStatistics
        {
            TotalJobs          = jobs.Count,
            CompletedJobs      = jobs.Count(r => r.Status == PdfGenerationStatus.COMPLETED),
            FailedJobs         = jobs.Count(r => r.Status == PdfGenerationStatus.FAILED),
            DeadLetteredJobs   = jobs.Count(r => r.Status == PdfGenerationStatus.DEAD_LETTERED),
            AverageDurationMs  = completedJobs.Any() ? completedJobs.Average(r => r.DurationMs) : 0,
            TotalFileSizeBytes = completedJobs.Sum(r => r.FileSizeBytes ?? 0)
        };
    }

    public async Task<int> CleanupOldResultsAsync(DateTime olderThanUtc)
    {
        // The cutoff is strict, and failed or dead-lettered records are never removed here.
        var resultsToDelete = await DbCentre.PdfGenerationResults
                                    .Where(r => r.Status == PdfGenerationStatus.COMPLETED
                                             && r.CompletedAtUtc != null
                                             && r.CompletedAtUtc   < olderThanUtc)
                                    .ToListAsync();

        // Each record is deleted by its id with a separate call.
        foreach (var result in resultsToDelete)
            await DbCentre.PdfGenerationResults
                                    .Where(r => r.Id == result.Id)
                                    .DeleteAsync();

        // The count is the number of records selected, not a count confirmed by the deletes.
        return resultsToDelete.Count;
    }
}
