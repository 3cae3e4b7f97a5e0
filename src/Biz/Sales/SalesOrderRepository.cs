/*
 * Stores, loads, searches and deletes sales orders in the SalesOrders collection reached through
 * DbCentre. Every lookup, count and delete is filtered by the owning merchant id. Creating,
 * updating and changing status all end in the private SaveAsync, which stamps timestamps and
 * writes the whole order through ReplaceAsync. Searching starts from the merchant filter and adds
 * one more Where clause for each field the query fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Biz.Sales;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;
using MongoDB.Driver;

namespace TorroZo.Data.Repositories.Biz.Sales
{
    public class SalesOrderRepository : DataRepository
    {
        public SalesOrderRepository(OeCore oeCore) : base(oeCore)
        {
        }

        /// <summary>
        /// A fresh id is always assigned, replacing any id the caller set. Because the id is then
        /// non-empty, SaveAsync skips its own creation branch and keeps this CreatedOnUtc, but it
        /// sets UpdatedOnUtc again.
        /// </summary>
        public async Task<SalesOrder> CreateAsync(SalesOrder order)
        {
            order.Id = DbObjectId.NewId();
            order.CreatedOnUtc = DateTime.UtcNow;
            order.UpdatedOnUtc = DateTime.UtcNow;

            return await SaveAsync(order);
        }

        /// <summary>
        /// Only an order owned by the given merchant matches; UpdateStatusAsync treats a null
        /// result as not found.
        /// </summary>
        public async Task<SalesOrder> GetByIdAsync(DbObjectId orderId, DbObjectId merchantId)
            => await DbCentre.SalesOrders
                .Where(o => o.Id == orderId && o.OwnerMerchantId == merchantId)
                .FetchAsync();

        public async Task<SalesOrder> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId)
            => await DbCentre.SalesOrders
                .Where(o => o.OrderNumber == orderNumber && o.OwnerMerchantId == merchantId)
                .FetchAsync();

        /// <summary>
        /// An empty id marks the order as new, so an order with no id that reaches here through
        /// UpdateAsync also gets a new id and CreatedOnUtc. The same instance is changed in place
        /// and returned.
        /// </summary>
        private async Task<SalesOrder> SaveAsync(SalesOrder order)
        {
            if (order.Id == DbObjectId.Empty)
            {
                order.Id = DbObjectId.NewId();
                order.CreatedOnUtc = DateTime.UtcNow;
            }

            order.UpdatedOnUtc = DateTime.UtcNow;

            await DbCentre.SalesOrders.ReplaceAsync(order, true);

            return order;
        }

        public async Task<SalesOrder> UpdateAsync(SalesOrder order)
        {
            order.UpdatedOnUtc = DateTime.UtcNow;
            return await SaveAsync(order);
        }

        /// <summary>
        /// Both id and merchant must match, so an order owned by another merchant yields false, not
        /// an error.
        /// </summary>
        public async Task<bool> DeleteAsync(DbObjectId orderId, DbObjectId merchantId)
        {
            var result = await DbCentre.SalesOrders
                .Where(o => o.Id == orderId && o.OwnerMerchantId == merchantId)
                .DeleteAsync();
            return result.DeletedCount > 0;
        }

        public async Task<SalesOrderCollection> SearchAsync(SalesOrderQuery query)
        {
            // Each following block narrows this with AND; null or empty query fields add no
            // condition.
            var mongoQuery = DbCentre.SalesOrders.Where(o => o.OwnerMerchantId == query.MerchantId);

            if (query.SalesOrderId.IsNotNullOrEmpty())
            {
                mongoQuery = mongoQuery.Where(o => o.Id == query.SalesOrderId);
            }

            if (!string.IsNullOrEmpty(query.OrderNumber))
            {
                // This is a substring match, so "102" finds "SO-1025"; orders with a null number
                // never match.
                mongoQuery = mongoQuery.Where(o => o.OrderNumber != null && o.OrderNumber.Contains(query.OrderNumber));
            }

            if (query.CustomerId.IsNotNullOrEmpty())
            {
                mongoQuery = mongoQuery.Where(o => o.CustomerId == query.CustomerId);
            }

            if (!string.IsNullOrEmpty(query.CustomerName))
            {
                mongoQuery = mongoQuery.Where(o => o.CustomerName != null && o.CustomerName.Contains(query.CustomerName));
            }

            if (!string.IsNullOrEmpty(query.CustomerContactEmail))
            {
                // The order matches if either the billing or the shipping address email contains
                // the text; a missing address or email just fails that side.
                mongoQuery = mongoQuery.Where(o =>
                    (o.BillingAddress != null && o.BillingAddress.ContactEmail != null && o.BillingAddress.ContactEmail.Contains(query.CustomerContactEmail)) ||
                    (o.ShippingAddress != null && o.ShippingAddress.ContactEmail != null && o.ShippingAddress.ContactEmail.Contains(query.CustomerContactEmail)));
            }

            if (!string.IsNullOrEmpty(query.CustomerContactPhoneNumber))
            {
                mongoQuery = mongoQuery.Where(o =>
                    (o.BillingAddress != null && o.BillingAddress.ContactPhoneNumber != null && o.BillingAddress.ContactPhoneNumber.Contains(query.CustomerContactPhoneNumber)) ||
                    (o.ShippingAddress != null && o.ShippingAddress.ContactPhoneNumber != null && o.ShippingAddress.ContactPhoneNumber.Contains(query.CustomerContactPhoneNumber)));
            }

            if (query.SalesChannelId.IsNotNullOrEmpty())
            {
                mongoQuery = mongoQuery.Where(o => o.SalesChannelId == query.SalesChannelId);
            }

            if (query.OrderStatuses != null && query.OrderStatuses.Count > 0)
            {
                // Statuses are compared by their integer value, and an order matches if any listed
                // status equals its own.
                mongoQuery = mongoQuery.Where(o => query.OrderStatuses.Any(status => (int)status == (int)o.OrderStatus));
            }

            if (query.CreatedOnUtcFrom.HasValue)
            {
                mongoQuery = mongoQuery.Where(o => o.CreatedOnUtc >= query.CreatedOnUtcFrom.Value);
            }

            if (query.CreatedOnUtcTo.HasValue)
            {
                mongoQuery = mongoQuery.Where(o => o.CreatedOnUtc <= query.CreatedOnUtcTo.Value);
            }

            // A null ExpectTotalCount is passed to FetchAsync as false.
            return await mongoQuery.FetchAsync<SalesOrder, SalesOrderCollection>(query.ExpectTotalCount.GetValueOrDefault());
        }

        /// <summary>
        /// Counts this merchant's orders whose number begins with the prefix, e.g. "INV-" counts
        /// "INV-7" and "INV-12" but not "XINV-3". The count is narrowed to int.
        /// </summary>
        public async Task<int> CountByPatternAsync(DbObjectId merchantId, string patternPrefix)
        {
            var count = await DbCentre.SalesOrders
                .Where(o => o.OwnerMerchantId == merchantId && o.OrderNumber.StartsWith(patternPrefix))
                .CountAsync();
            
            return (int)count;
        }

        public async Task<SalesOrder> UpdateStatusAsync(DbObjectId orderId, DbObjectId merchantId, OrderStatus newStatus)
        {
            var order = await GetByIdAsync(orderId, merchantId);
            // This returns null when the order is missing or owned by another merchant, and
            // nothing is saved.
            if (order == null) return null;

            order.OrderStatus = newStatus;
            order.UpdatedOnUtc = DateTime.UtcNow;

            return await SaveAsync(order);
        }
    }
}
