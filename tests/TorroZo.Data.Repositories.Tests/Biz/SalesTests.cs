/*
 * Creates sales orders, sales channels and shipping methods, adding a record under another
 * merchant for each, and checks how the repositories search, count, sort and page them. Order
 * searches match fragments of order numbers, contact details and names, and every filter given
 * must hold.
 */
using TorroZo.Common.Biz.Commerce;
using TorroZo.Common.Biz.Sales;
using TorroZo.Common.Biz.Shipping;
using TorroZo.Data.Repositories.Biz.Sales;
using TorroZo.Data.Repositories.Biz.Shipping;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class SalesTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task OrdersAreSearchedByContactStatusAndDate()
    {
        var orders = new SalesOrderRepository(_core);
        var customer = DbObjectId.NewId();
        var first = await orders.CreateAsync(new SalesOrder
        {
            OwnerMerchantId = _merchant, OrderNumber = "SO-1001", CustomerId = customer, CustomerName = "Ann Lee",
            ShippingAddress = new ContactAddress { ContactEmail = "ann@example.com", ContactPhoneNumber = "555-0101" }
        });
        await orders.CreateAsync(new SalesOrder { OwnerMerchantId = _merchant, OrderNumber = "SO-2100", OrderStatus = OrderStatus.Shipped, BillingAddress = new ContactAddress { ContactEmail = "bob@example.com" } });
        await orders.CreateAsync(new SalesOrder { OwnerMerchantId = DbObjectId.NewId(), OrderNumber = "SO-1002" });

        // "100" matches within both SO-1001 and SO-2100; the other merchant's SO-1002 is left out.
        var all = await orders.SearchAsync(new SalesOrderQuery { MerchantId = _merchant, OrderNumber = "100", ExpectTotalCount = true });
        Assert.Equal((2, 2), (all!.Count, all.TotalRecordsCount));
        // A fragment of the shipping contact email is enough.
        Assert.Equal(first.Id, (await orders.SearchAsync(new SalesOrderQuery { MerchantId = _merchant, CustomerContactEmail = "ann@" })).Single().Id);
        // The phone fragment, customer id and name fragment all hold for the first order only.
        Assert.Equal(first.Id, (await orders.SearchAsync(new SalesOrderQuery { MerchantId = _merchant, CustomerContactPhoneNumber = "0101", CustomerId = customer, CustomerName = "Lee" })).Single().Id);
        // Any listed status matches, and only SO-2100 is Shipped.
        Assert.Equal("SO-2100", (await orders.SearchAsync(new SalesOrderQuery { MerchantId = _merchant, OrderStatuses = [OrderStatus.Shipped, OrderStatus.Cancelled] })).Single().OrderNumber);
        // Only this merchant's two orders count.
        Assert.Equal(2, await orders.CountByPatternAsync(_merchant, "SO-"));

        // The status change is read back by order number.
        await orders.UpdateStatusAsync(first.Id, _merchant, OrderStatus.Cancelled);
        Assert.Equal(OrderStatus.Cancelled, (await orders.GetByOrderNumberAsync("SO-1001", _merchant)).OrderStatus);
        Assert.True(await orders.DeleteAsync(first.Id, _merchant));
        Assert.Null(await orders.GetByIdAsync(first.Id, _merchant));
    }

    [Fact]
    public async Task ChannelsAndShippingMethodsAreListedByNameAndPaged()
    {
        var db = new DbCentre(_core);
        await db.GetCollection<SalesChannel>().InsertManyAsync(new[] { "Web", "App", "Shop" }.Select(name => new SalesChannel { OwnerMerchantId = _merchant, Name = name }));
        await db.GetCollection<SalesChannel>().InsertOneAsync(new SalesChannel { OwnerMerchantId = DbObjectId.NewId(), Name = "Other" });
        var channels = new SalesChannelRepository(_core);
        // By name descending, the first page of two is Web, Shop.
        Assert.Equal(["Web", "Shop"], (await channels.GetSalesChannelsAsync(new SalesChannelQuery { MerchantId = _merchant, Sort = "name desc", PageSize = 2 })).Select(c => c.Name));
        // Inserted as Web, App, Shop, so by id descending page 1 of size 2 holds Web alone.
        var page = await channels.GetSalesChannelsAsync(new SalesChannelQuery { MerchantId = _merchant, Sort = "id desc", PageIndex = 1, PageSize = 2 });
        Assert.Equal("Web", page.Single().Name);
        // An empty query reads every merchant's channels, four in all.
        Assert.Equal(4, (await channels.GetSalesChannelsAsync(new SalesChannelQuery())).Count);
        // Without a sort, App comes first, as in name order.
        var app = (await channels.GetSalesChannelsAsync(new SalesChannelQuery { MerchantId = _merchant }))[0];
        Assert.Equal("App", (await channels.GetSalesChannelAsync(app.Id)).Name);

        await db.GetCollection<ShippingMethod>().InsertManyAsync(new[] { "Post", "Courier" }.Select(name => new ShippingMethod { OwnerMerchantId = _merchant, Name = name }));
        await db.GetCollection<ShippingMethod>().InsertOneAsync(new ShippingMethod { OwnerMerchantId = DbObjectId.NewId(), Name = "Pickup" });
        var shipping = new ShippingMethodRepository(_core);
        // Courier comes before Post in name order; Pickup belongs to another merchant.
        Assert.Equal(["Courier", "Post"], (await shipping.GetShippingMethodsAsync(new ShippingMethodQuery { OwnerMerchantId = _merchant })).Select(m => m.Name));
        // Without an owner, all three methods come back by name descending.
        Assert.Equal(["Post", "Pickup", "Courier"], (await shipping.GetShippingMethodsAsync(new ShippingMethodQuery { Sort = "name desc" })).Select(m => m.Name));
    }
}
