namespace TorroZo.Common.Products;

/// <summary>The products the older Platform/HealthCheckRepository reads: the Biz catalogue's.</summary>
public class ProductCollection : Biz.Products.ProductCollection
{
}
