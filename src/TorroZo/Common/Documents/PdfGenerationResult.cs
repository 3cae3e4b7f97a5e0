namespace TorroZo.Common.Documents;

/// <summary>The record of one PDF generation job.</summary>
public class PdfGenerationResult : BaseEntity
{
    public string JobId { get; set; } = "";
    public string? CorrelationId { get; set; }
    public PdfGenerationStatus Status { get; set; }
    public DbObjectId? OwnerMerchantId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public long DurationMs { get; set; }
    public long? FileSizeBytes { get; set; }
}

public enum PdfGenerationStatus
{
    QUEUED = 1,
    RETRYING = 2,
    COMPLETED = 3,
    FAILED = 4,
    DEAD_LETTERED = 5
}

/// <summary>Job counts of a period; duration and size are over the completed jobs.</summary>
public class PdfGenerationStatistics
{
    public int TotalJobs { get; set; }
    public int CompletedJobs { get; set; }
    public int FailedJobs { get; set; }
    public int DeadLetteredJobs { get; set; }
    public double AverageDurationMs { get; set; }
    public long TotalFileSizeBytes { get; set; }
}
