/*
 * Stores and queries a merchant's banners in a MongoDB collection and keeps per-banner impression
 * and click counters. Reads use the DbCentre.Banners query, and writes use builder filters on the
 * typed collection. Almost every method matches on both the banner id and OwnerMerchantId, so one
 * merchant never sees or changes another's banners. The two tracking methods match on the banner
 * id alone. Analytics reuses the merchant-scoped lookup and turns the stored counters into a
 * percentage.
 */
using MongoDB.Driver;
using TorroZo.Common.Websites;
using TorroZo.Common.Global;
using TorroZo.Common.HelperClasses;
using TorroZo.Restme.MongoDb;


namespace TorroZo.Data.Repositories.Websites;

public class BannerRepository : DataRepository
{
	public BannerRepository(OeCore oeCore) : base(oeCore)
	{
	}

	/// <summary>
	/// Returns at most limit banners for one placement that are switched on and inside their date
	/// window. Lower SortOrder comes first, and ties go to the newest banner.
	/// </summary>
	public async Task<List<Banner>> GetActiveBannersAsync(DbObjectId merchantId, string placement = "home",
		int limit = 10)
	{
		// Captured once so that both date bounds are compared against the same instant. A missing
		// StartDate or EndDate leaves that side of the window open.
		var now = DateTime.UtcNow;
		return await DbCentre.Banners
			.Where(b => b.OwnerMerchantId == merchantId && 
				       b.Placement == placement && 
				       b.IsActive == true &&
				       (!b.StartDate.HasValue || b.StartDate <= now) &&
				       (!b.EndDate.HasValue || b.EndDate >= now))
			.OrderBy(b => b.SortOrder)
			.ThenByDescending(b => b.CreatedOnUtc)
			.Take(limit)
			.ToListAsync();
	}

	public async Task<(List<Banner> banners, int totalCount)> GetBannersByMerchantAsync(DbObjectId merchantId,
		string? placement = null, bool? isActive = null, int page = 1, int limit = 20)
	{
		var query = DbCentre.Banners.Where(b => b.OwnerMerchantId == merchantId);
		
		if (!string.IsNullOrEmpty(placement))
			query = query.Where(b => b.Placement == placement);
		
		if (isActive.HasValue)
			query = query.Where(b => b.IsActive == isActive.Value);
		
		// Ordering is applied before counting and paging so that each page slices one stable
		// sequence.
		query = query.OrderBy(b => b.SortOrder)
		            .ThenByDescending(b => b.CreatedOnUtc);
		
		// Counted on the filtered query before Skip and Take, so totalCount covers every page and
		// not only the one returned.
		var totalCount = (int)await query.CountAsync();
		// Pages start at 1: page 1 skips 0 items, and page 3 with limit 20 skips 40.
		var banners = await query.Skip((page - 1) * limit).Take(limit).ToListAsync();
		
		return (banners, totalCount);
	}

	/// <summary>
	/// Returns null when the id exists but belongs to another merchant.
	/// </summary>
	public async Task<Banner?> GetBannerByIdAsync(DbObjectId bannerId, DbObjectId merchantId)
	{
		return await DbCentre.Banners
			.Where(b => b.Id == bannerId && b.OwnerMerchantId == merchantId)
			.FirstOrDefaultAsync();
	}

	public async Task<Banner> CreateBannerAsync(Banner banner)
	{
		banner.CreatedOnUtc = DateTime.UtcNow;
		banner.UpdatedOnUtc = DateTime.UtcNow;
		
		await DbCentre.GetCollection<Banner>().InsertOneAsync(banner);
		return banner;
	}

	public async Task<Banner?> UpdateBannerAsync(Banner banner)
	{
		banner.UpdatedOnUtc = DateTime.UtcNow;
		
		var collection = DbCentre.GetCollection<Banner>();
		var filter = Builders<Banner>.Filter.And(
			Builders<Banner>.Filter.Eq(b => b.Id, banner.Id),
			Builders<Banner>.Filter.Eq(b => b.OwnerMerchantId, banner.OwnerMerchantId)
		);
		
		// Replaces the document only when its stored owner matches banner.OwnerMerchantId. Null
		// means no document was changed.
		var result = await collection.ReplaceOneAsync(filter, banner);
		return result.ModifiedCount > 0 ? banner : null;
	}

	public async Task<bool> DeleteBannerAsync(DbObjectId bannerId, DbObjectId merchantId)
	{
		var collection = DbCentre.GetCollection<Banner>();
		var filter = Builders<Banner>.Filter.And(
			Builders<Banner>.Filter.Eq(b => b.Id, bannerId),
			Builders<Banner>.Filter.Eq(b => b.OwnerMerchantId, merchantId)
		);
		
		// False when no banner has this id under this merchant.
		var result = await collection.DeleteOneAsync(filter);
		return result.DeletedCount > 0;
	}

	public async Task<bool> TrackImpressionAsync(DbObjectId bannerId)
	{
		var collection = DbCentre.GetCollection<Banner>();
		var filter = Builders<Banner>.Filter.Eq(b => b.Id, bannerId);
		// The increment runs inside the database, so simultaneous calls do not overwrite each
		// other's counts.
		var update = Builders<Banner>.Update.Inc(b => b.ImpressionCount, 1);
		
		var result = await collection.UpdateOneAsync(filter, update);
		return result.ModifiedCount > 0;
	}

	public async Task<bool> TrackClickAsync(DbObjectId bannerId)
	{
		var collection = DbCentre.GetCollection<Banner>();
		var filter = Builders<Banner>.Filter.Eq(b => b.Id, bannerId);
		var update = Builders<Banner>.Update.Inc(b => b.ClickCount, 1);
		
		var result = await collection.UpdateOneAsync(filter, update);
		return result.ModifiedCount > 0;
	}

	public async Task<BannerAnalytics?> GetBannerAnalyticsAsync(DbObjectId bannerId, DbObjectId merchantId)
	{
		var banner = await GetBannerByIdAsync(bannerId, merchantId);
		if (banner == null)
			return null;
		
		// The cast to decimal comes before the division to avoid integer division. For example, 5
		// clicks over 200 impressions gives 5/200*100 = 2.5 here, where int math would give 0.
		// Zero impressions yields 0 instead of dividing by zero.
		return new BannerAnalytics
		{
			BannerId = bannerId.ToString(),
			Title = banner.Title,
			Placement = banner.Placement,
			ImpressionCount = banner.ImpressionCount,
			ClickCount = banner.ClickCount,
			ClickThroughRate = banner.ImpressionCount > 0 
				? (decimal)banner.ClickCount / banner.ImpressionCount * 100 
				: 0
		};
	}

	public async Task<bool> UpdateSortOrderAsync(DbObjectId bannerId, DbObjectId merchantId, int sortOrder)
	{
		var collection = DbCentre.GetCollection<Banner>();
		var filter = Builders<Banner>.Filter.And(
			Builders<Banner>.Filter.Eq(b => b.Id, bannerId),
			Builders<Banner>.Filter.Eq(b => b.OwnerMerchantId, merchantId)
		);
		// Setting UpdatedOnUtc alongside SortOrder means the document changes even when the sort
		// order is unchanged, so false signals a failed id and merchant match.
		var update = Builders<Banner>.Update
			.Set(b => b.SortOrder, sortOrder)
			.Set(b => b.UpdatedOnUtc, DateTime.UtcNow);
		
		var result = await collection.UpdateOneAsync(filter, update);
		return result.ModifiedCount > 0;
	}

	public async Task<bool> ToggleActiveStatusAsync(DbObjectId bannerId, DbObjectId merchantId, bool isActive)
	{
		var collection = DbCentre.GetCollection<Banner>();
		var filter = Builders<Banner>.Filter.And(
			Builders<Banner>.Filter.Eq(b => b.Id, bannerId),
			Builders<Banner>.Filter.Eq(b => b.OwnerMerchantId, merchantId)
		);
		var update = Builders<Banner>.Update
			.Set(b => b.IsActive, isActive)
			.Set(b => b.UpdatedOnUtc, DateTime.UtcNow);
		
		var result = await collection.UpdateOneAsync(filter, update);
		return result.ModifiedCount > 0;
	}
}

/// <summary>
/// Read-only summary built by GetBannerAnalyticsAsync. ClickThroughRate is a percentage from 0 to
/// 100, not a fraction.
/// </summary>
public class BannerAnalytics
{
	public string BannerId { get; set; } = string.Empty;
	public string Title { get; set; } = string.Empty;
	public string Placement { get; set; } = string.Empty;
	public int ImpressionCount { get; set; }
	public int ClickCount { get; set; }
	public decimal ClickThroughRate { get; set; }
}
