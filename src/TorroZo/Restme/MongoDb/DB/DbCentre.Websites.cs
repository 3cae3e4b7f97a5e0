/*
 * Exposes one query per website, site, banner, cart item, tier price and product variant type.
 * Each property calls Query<T>() on every read, so it hands out a new MongoQuery over that type's
 * collection, and filters chained on one use never reach the next. The collection is named by the
 * type's collection attribute, else by its lower-cased class name.
 */
using TorroZo.Common.Products;
using TorroZo.Common.Websites;

namespace TorroZo.Restme.MongoDb.DB;

/// <summary>Websites and Sites, and the tier prices and product variants of the Products repositories.</summary>
public partial class DbCentre
{
    public IMongoQuery<Banner> Banners => Query<Banner>();
    public IMongoQuery<CartItem> CartItems => Query<CartItem>();
    public IMongoQuery<WebsiteTheme> SiteThemes => Query<WebsiteTheme>();
    public IMongoQuery<SiteNavigation> SiteNavigations => Query<SiteNavigation>();
    public IMongoQuery<Website> Websites => Query<Website>();
    public IMongoQuery<SiteContent> WebsiteContents => Query<SiteContent>();
    public IMongoQuery<Permalink> Permalinks => Query<Permalink>();

    /// <summary>
    /// These four name the types under TorroZo.Common.Sites in full. That keeps them apart from the
    /// like-named SiteContent reached through the usings above.
    /// </summary>
    public IMongoQuery<global::TorroZo.Common.Sites.Site> Sites => Query<global::TorroZo.Common.Sites.Site>();
    public IMongoQuery<global::TorroZo.Common.Sites.SiteContent> SiteContents => Query<global::TorroZo.Common.Sites.SiteContent>();
    public IMongoQuery<global::TorroZo.Common.Sites.SiteRoute> SiteRoutes => Query<global::TorroZo.Common.Sites.SiteRoute>();
    public IMongoQuery<global::TorroZo.Common.Sites.OSiteNavigationItem> SiteNavigationItems
        => Query<global::TorroZo.Common.Sites.OSiteNavigationItem>();

    public IMongoQuery<TierPrice> TierPrices => Query<TierPrice>();
    public IMongoQuery<ProductVariant> ProductVariants => Query<ProductVariant>();
}
