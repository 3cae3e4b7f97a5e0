/*
 * Adds business entities to DbCentre as typed query properties, grouped by area and built on the
 * same Query<T>() as the other DbCentre parts. A caller reaches any of these by name, such as
 * Products or SalesOrders, and each read calls Query<T>() anew.
 */
using TorroZo.Common.Apex.ProductCatalog.Brand.Models;
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Common.Biz.Inventory;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Biz.Sales;
using TorroZo.Common.Biz.Search;
using TorroZo.Common.Biz.Shipping;
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Common.Directory;

namespace TorroZo.Restme.MongoDb.DB;

/// <summary>Biz queries (campaigns, marketing, catalogue, stock, sales, search, shipping, subscriptions).</summary>
public partial class DbCentre
{
    public IMongoQuery<ABTest> ABTests => Query<ABTest>();
    public IMongoQuery<Campaign> Campaigns => Query<Campaign>();
    public IMongoQuery<Promotion> Promotions => Query<Promotion>();
    public IMongoQuery<PromotionUsage> PromotionUsages => Query<PromotionUsage>();

    /// <summary>
    /// CampaignAnalytics, ProductStock and SearchHistory are named after their own types rather
    /// than a plural, so callers use these exact names.
    /// </summary>
    public IMongoQuery<CampaignAnalytics> CampaignAnalytics => Query<CampaignAnalytics>();
    public IMongoQuery<CustomerSegment> CustomerSegments => Query<CustomerSegment>();
    public IMongoQuery<EmailTemplate> EmailTemplates => Query<EmailTemplate>();
    public IMongoQuery<LeadScore> LeadScores => Query<LeadScore>();
    public IMongoQuery<LeadScoringRule> LeadScoringRules => Query<LeadScoringRule>();
    public IMongoQuery<LeadNurturingCampaign> LeadNurturingCampaigns => Query<LeadNurturingCampaign>();
    public IMongoQuery<MarketingAutomation> MarketingAutomations => Query<MarketingAutomation>();
    public IMongoQuery<SocialMediaPost> SocialMediaPosts => Query<SocialMediaPost>();
    public IMongoQuery<SocialMediaAccount> SocialMediaAccounts => Query<SocialMediaAccount>();

    /// <summary>
    /// Products are the Biz catalogue's. Common.Products.ProductCollection derives from the Biz
    /// ProductCollection, so the older health-check path reads this same product type.
    /// </summary>
    public IMongoQuery<Product> Products => Query<Product>();
    public IMongoQuery<ProductPerformance> ProductPerformances => Query<ProductPerformance>();
    public IMongoQuery<Price> Prices => Query<Price>();
    /// <summary>
    /// Brands and ProductTags both query Tag&lt;&gt; and differ only in the data type argument.
    /// Tag&lt;ProductTagData&gt; is also the element type that Tags' ProductTagCollection holds.
    /// </summary>
    public IMongoQuery<Tag<BrandData>> Brands => Query<Tag<BrandData>>();
    public IMongoQuery<Tag<ProductTagData>> ProductTags => Query<Tag<ProductTagData>>();

    public IMongoQuery<ProductStock> ProductStock => Query<ProductStock>();
    public IMongoQuery<ProductStockOperationLog> ProductStockOperationLogs => Query<ProductStockOperationLog>();

    public IMongoQuery<SalesChannel> SalesChannels => Query<SalesChannel>();
    public IMongoQuery<SalesOrder> SalesOrders => Query<SalesOrder>();
    public IMongoQuery<ShippingMethod> ShippingMethods => Query<ShippingMethod>();

    public IMongoQuery<SearchHistory> SearchHistory => Query<SearchHistory>();
    public IMongoQuery<SearchSuggestion> SearchSuggestions => Query<SearchSuggestion>();
    public IMongoQuery<TrendingSearch> TrendingSearches => Query<TrendingSearch>();

    public IMongoQuery<Subscription> Subscriptions => Query<Subscription>();
    /// <summary>
    /// The property name SubscriptionBillingHistory differs from its element type
    /// SubscriptionBillingRecord, so search for both names when tracing uses.
    /// </summary>
    public IMongoQuery<SubscriptionBillingRecord> SubscriptionBillingHistory => Query<SubscriptionBillingRecord>();
    public IMongoQuery<SubscriptionChangeRequest> SubscriptionChangeRequests => Query<SubscriptionChangeRequest>();
}
