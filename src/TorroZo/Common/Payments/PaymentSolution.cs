namespace TorroZo.Common.Payments;

/// <summary>A payment method a merchant offers; the owner is kept as a string id.</summary>
public class PaymentSolution : BaseEntity
{
    public string OwnerMerchantId { get; set; } = "";
}

/// <summary>Which payment solutions to read: PageIndex is zero-based, Sort is "id asc" or "id desc".</summary>
public class PaymentSolutionQuery : EntityQuery
{
    public string? OwnerMerchantId { get; set; }
}

public class PaymentSolutionCollection : EntityCollection<PaymentSolution>
{
}
