using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Inventory;

/// <summary>Stock levels of a product (or one of its variants) at one location.</summary>
public class ProductStock : MerchantOwnedEntity
{
    public DbObjectId ProductId { get; set; }
    public DbObjectId ProductVariantId { get; set; }
    public DbObjectId LocationId { get; set; }
    public int OnHand { get; set; }
    public int OnHold { get; set; }
    public int InTransit { get; set; }
    public int OnOrder { get; set; }
    public int Available { get; set; }
}

/// <summary>Which stock levels to read, fetched in batches of QueryBatchSize.</summary>
public class ProductStockQuery
{
    /// <summary>Empty reads every merchant's stock.</summary>
    public DbObjectId OwnerMerchantId { get; set; }

    /// <summary>Empty reads every product.</summary>
    public List<DbObjectId> ProductIds { get; set; } = [];

    /// <summary>Empty reads every variant.</summary>
    public List<DbObjectId> ProductVariantIds { get; set; } = [];

    public int QueryBatchSize { get; set; } = 500;

    /// <summary>How many batches have been read before the current one.</summary>
    public int SkipPages { get; set; }

    public int Skip => SkipPages * QueryBatchSize;
}

public class ProductStockCollection : EntityCollection<ProductStock>
{
    /// <summary>The batch size the levels were read with.</summary>
    public int QueryBatchSize { get; private set; }

    public static ProductStockCollection Create(List<ProductStock> items, int batchSize)
    {
        var collection = new ProductStockCollection { QueryBatchSize = batchSize, TotalRecordsCount = items.Count };
        collection.AddRange(items);
        return collection;
    }
}
