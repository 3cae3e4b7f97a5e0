namespace TorroZo.Common.Documents;

/// <summary>A template PDF documents are generated from; OwnerMerchantId is null for a system template.</summary>
public class DocumentTemplate : BaseEntity
{
    public string Name { get; set; } = "";
    public DbObjectId? OwnerMerchantId { get; set; }
    public PdfDocumentType DocumentType { get; set; }
    public EntityStatus Status { get; set; }
    public bool IsSystemTemplate { get; set; }
    public int UsageCount { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public enum PdfDocumentType
{
    Invoice = 1,
    Receipt = 2
}
