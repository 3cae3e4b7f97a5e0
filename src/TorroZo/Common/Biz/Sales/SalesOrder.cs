/*
 * Describes a customer's order with its number, channel, status and optional contact addresses,
 * and the search criteria for a merchant's orders.
 */
using TorroZo.Common.Biz.Commerce;
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Sales;

/// <summary>A customer's order with a merchant, placed through a sales channel.</summary>
public class SalesOrder : MerchantOwnedEntity
{
    public string? OrderNumber { get; set; }
    public DbObjectId CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public DbObjectId SalesChannelId { get; set; }
    public OrderStatus OrderStatus { get; set; }
    /// <summary>
    /// Either address may be null; ContactAddress carries only an email and a phone number.
    /// </summary>
    public ContactAddress? BillingAddress { get; set; }
    public ContactAddress? ShippingAddress { get; set; }
}

public class SalesOrderCollection : EntityCollection<SalesOrder>
{
}

/// <summary>Search criteria for a merchant's orders; null or empty criteria add no filter.</summary>
public class SalesOrderQuery
{
    /// <summary>
    /// The only criterion that is not nullable, so it cannot be left unset the way the others can.
    /// </summary>
    public DbObjectId MerchantId { get; set; }
    public DbObjectId? SalesOrderId { get; set; }
    public string? OrderNumber { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerContactEmail { get; set; }
    public string? CustomerContactPhoneNumber { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public List<OrderStatus>? OrderStatuses { get; set; }
    public DateTime? CreatedOnUtcFrom { get; set; }
    public DateTime? CreatedOnUtcTo { get; set; }
    /// <summary>
    /// Matches EntityQuery.ExpectTotalCount, but SalesOrderQuery does not derive from EntityQuery,
    /// so it has no PageIndex, PageSize or Sort.
    /// </summary>
    public bool? ExpectTotalCount { get; set; }
}

public enum OrderStatus
{
    /// <summary>
    /// Pending is 0, so an order whose status is never set reads as Pending.
    /// </summary>
    Pending = 0,
    Confirmed = 1,
    Shipped = 2,
    Completed = 3,
    Cancelled = 4
}
