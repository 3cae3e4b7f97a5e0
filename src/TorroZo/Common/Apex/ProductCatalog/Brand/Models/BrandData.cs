namespace TorroZo.Common.Apex.ProductCatalog.Brand.Models;

/// <summary>The data of a brand (Tag&lt;BrandData&gt;): its manufacturer.</summary>
public class BrandData
{
    public DbObjectId ManufacturerId { get; set; }
}
