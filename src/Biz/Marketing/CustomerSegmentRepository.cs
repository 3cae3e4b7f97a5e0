/*
 * Stores and queries customer segments, scoping reads and deletes by the owning merchant id.
 * CreateAsync, UpdateAsync and UpdateCustomerCountAsync set ids, timestamps and user fields, then
 * all go through the private SaveAsync, which writes the whole segment with ReplaceAsync.
 * SearchAsync builds a chain of optional filters and returns one page, newest first.
 * GetDynamicSegmentsNeedingRefreshAsync selects active dynamic segments whose last refresh is
 * older than a window set by their refresh frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Global;

namespace TorroZo.Data.Repositories.Biz.Marketing;

public class CustomerSegmentRepository : DataRepository
{
    public CustomerSegmentRepository(OeCore oeCore) : base(oeCore) { }

    /// <summary>
    /// Creates a new customer segment
    /// </summary>
    public async Task<CustomerSegment> CreateAsync(CustomerSegment segment, DbObjectId userId)
    {
        // A fresh id is always assigned, so any id already on the incoming segment is overwritten
        // and the empty-id branch in SaveAsync is skipped.
        segment.Id = DbObjectId.NewId();
        segment.CreatedOnUtc = DateTime.UtcNow;
        segment.UpdatedOnUtc = DateTime.UtcNow;
        segment.CreatedBy = userId;
        segment.UpdatedBy = userId;

        return await SaveAsync(segment);
    }

    /// <summary>
    /// Gets a customer segment by ID
    /// </summary>
    public async Task<CustomerSegment?> GetByIdAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        return await DbCentre.CustomerSegments.Where(s => 
            s.Id == segmentId && 
            s.OwnerMerchantId == merchantId
        ).FetchAsync();
    }

    /// <summary>
    /// Saves a customer segment (upsert)
    /// </summary>
    private async Task<CustomerSegment> SaveAsync(CustomerSegment segment)
    {
        // This branch is reached only through UpdateAsync or UpdateCustomerCountAsync, because
        // CreateAsync sets an id first. The segment then gets an id and creation time, but
        // CreatedBy stays unset.
        if (segment.Id == DbObjectId.Empty)
        {
            segment.Id = DbObjectId.NewId();
            segment.CreatedOnUtc = DateTime.UtcNow;
        }

        segment.UpdatedOnUtc = DateTime.UtcNow;
        
        // Ownership is taken from segment.OwnerMerchantId as the caller sets it, because no
        // merchant id is passed in here.
        await DbCentre.CustomerSegments.ReplaceAsync(segment, true);
        return segment;
    }

    /// <summary>
    /// Updates an existing customer segment
    /// </summary>
    public async Task<CustomerSegment> UpdateAsync(CustomerSegment segment, DbObjectId userId)
    {
        // SaveAsync sets UpdatedOnUtc again, so the stored value is the later of the two.
        segment.UpdatedOnUtc = DateTime.UtcNow;
        segment.UpdatedBy = userId;
        
        return await SaveAsync(segment);
    }

    /// <summary>
    /// Deletes a customer segment
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId segmentId, DbObjectId merchantId)
    {
        var result = await DbCentre.CustomerSegments.Where(s => 
            s.Id == segmentId && 
            s.OwnerMerchantId == merchantId
        ).DeleteAsync();

        // Returns false when no document matches both id and merchant, for example when the id
        // belongs to another merchant.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Gets customer segments with pagination and filtering
    /// </summary>
    public async Task<CustomerSegmentCollection> SearchAsync(
        DbObjectId merchantId,
        bool? isActive = null,
        bool? isDynamic = null,
        List<string>? tags = null,
        int pageNumber = 1,
        int pageSize = 20)
    {
        var query = DbCentre.CustomerSegments.Where(s => s.OwnerMerchantId == merchantId);

        if (isActive.HasValue)
        {
            query = query.Where(s => s.IsActive == isActive.Value);
        }

        if (isDynamic.HasValue)
        {
            query = query.Where(s => s.IsDynamic == isDynamic.Value);
        }

        if (tags != null && tags.Count > 0)
        {
            // A segment matches if it shares at least one tag with the list: filter tags
            // ["vip","new"] match a segment tagged ["new"]. A null or empty list adds no tag
            // filter.
            query = query.Where(s => s.Tags != null && s.Tags.Any(t => tags.Contains(t)));
        }

        // For pageNumber 3 and pageSize 20, this skips 40 segments and takes the next 20.
        return await query
            .OrderByDescending(s => s.CreatedOnUtc)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .FetchAsync<CustomerSegment, CustomerSegmentCollection>(true);
    }

    /// <summary>
    /// Updates segment customer count
    /// </summary>
    public async Task<CustomerSegment?> UpdateCustomerCountAsync(
        DbObjectId segmentId, 
        DbObjectId merchantId, 
        int customerCount)
    {
        // Loading under the merchant scope means a segment owned by another merchant returns null
        // and is never written.
        var segment = await GetByIdAsync(segmentId, merchantId);
        if (segment == null) return null;

        segment.CustomerCount = customerCount;
        segment.LastRefreshedOnUtc = DateTime.UtcNow;
        segment.UpdatedOnUtc = DateTime.UtcNow;

        return await SaveAsync(segment);
    }

    /// <summary>
    /// Gets segments ready for refresh based on frequency
    /// </summary>
    public async Task<CustomerSegmentCollection> GetDynamicSegmentsNeedingRefreshAsync(
        DbObjectId merchantId, 
        Common.Biz.Marketing.SegmentRefreshFrequency frequency)
    {
        // For Daily at 10:00 UTC, the cutoff is 10:00 the day before, so a segment last refreshed
        // at 09:00 that day qualifies. Any other frequency value uses a ten-year window.
        var cutoffTime = frequency switch
        {
            Common.Biz.Marketing.SegmentRefreshFrequency.Hourly => DateTime.UtcNow.AddHours(-1),
            Common.Biz.Marketing.SegmentRefreshFrequency.Daily => DateTime.UtcNow.AddDays(-1),
            Common.Biz.Marketing.SegmentRefreshFrequency.Weekly => DateTime.UtcNow.AddDays(-7),
            _ => DateTime.UtcNow.AddYears(-10)
        };

        // Segments that have never been refreshed, with a null LastRefreshedOnUtc, always qualify.
        return await DbCentre.CustomerSegments.Where(s =>
            s.OwnerMerchantId == merchantId &&
            s.IsActive &&
            s.IsDynamic &&
            s.RefreshFrequency == frequency &&
            (!s.LastRefreshedOnUtc.HasValue || s.LastRefreshedOnUtc.Value < cutoffTime)
        ).FetchAsync<CustomerSegment, CustomerSegmentCollection>(false);
    }

    /// <summary>
    /// Gets segment by name within merchant
    /// </summary>
    public async Task<CustomerSegment?> GetByNameAsync(string name, DbObjectId merchantId)
    {
        // The lookup is scoped to one merchant, so the same name held by another merchant is not
        // found.
        return await DbCentre.CustomerSegments.Where(s =>
            s.Name == name &&
            s.OwnerMerchantId == merchantId
        ).FetchAsync();
    }
}
