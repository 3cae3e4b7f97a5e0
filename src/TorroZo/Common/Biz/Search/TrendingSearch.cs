/*
 * A query's search figures over one period; PeriodStart and PeriodEnd bound the period, and
 * UpdatedOnUtc records when the figures were last written.
 */
namespace TorroZo.Common.Biz.Search;

/// <summary>A query's search figures over one period, scored for trending lists.</summary>
public class TrendingSearch : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Query { get; set; } = "";
    public string NormalizedQuery { get; set; } = "";
    public int SearchCount { get; set; }
    public int UniqueSearchers { get; set; }
    /// <summary>
    /// A decimal, and so are TrendingScore, while the two counts are ints.
    /// </summary>
    public decimal ClickThroughRate { get; set; }
    public decimal TrendingScore { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
