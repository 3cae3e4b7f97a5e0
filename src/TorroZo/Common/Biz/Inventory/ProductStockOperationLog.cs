namespace TorroZo.Common.Biz.Inventory;

/// <summary>One change made to a stock record, and the order that caused it, if any.</summary>
public class ProductStockOperationLog : BaseEntity
{
    public DbObjectId ProductStockId { get; set; }
    public DbObjectId SalesOrderId { get; set; }
    public StockOperationType OperationType { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum StockOperationType
{
    Adjustment = 1,
    Sale = 2,
    Return = 3,
    Transfer = 4
}
