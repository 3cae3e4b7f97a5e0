/*
 * Checks CartItemRepository: listings, counts and clears are per user and merchant and default to
 * cart type 0, and single-item reads, updates and deletes need the item's merchant.
 */
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;

namespace TorroZo.Data.Repositories.Tests.Websites;

public class CartItemRepositoryTests
{
    private readonly CartItemRepository _repository = new(TestDatabase.NewCore());
    private static readonly DbObjectId User = DbObjectId.NewId(), Merchant = DbObjectId.NewId();

    /// <summary>
    /// Defaults: shared User, cart type 0, no variant.
    /// </summary>
    private Task<CartItem> Add(DbObjectId product, DbObjectId? variant = null, DbObjectId? user = null, int cartType = 0)
        => _repository.CreateAsync(new CartItem
        {
            UserId = user ?? User, MerchantId = Merchant, ProductId = product, ProductVariantId = variant, CartType = cartType
        });

    [Fact]
    public async Task ItemsAreAddedListedNewestFirstTotalledAndCleared()
    {
        var first = await Add(DbObjectId.NewId());
        // Spaces the two creations so that the newest-first order asserted below is not a tie.
        await Task.Delay(5);
        var second = await Add(DbObjectId.NewId(), DbObjectId.NewId());
        await Add(DbObjectId.NewId(), user: DbObjectId.NewId());
        await Add(DbObjectId.NewId(), cartType: 1);

        Assert.NotEqual(DbObjectId.Empty, first.Id);
        // Only this user's type-0 items, second then first; the other user's item and the type-1
        // item are left out.
        Assert.Equal([second.Id, first.Id], (await _repository.GetByUserIdAsync(User, Merchant)).Select(c => c.Id));
        Assert.Equal(2, await _repository.GetCartItemCountAsync(User, Merchant));
        Assert.Equal(1, await _repository.GetCartItemCountAsync(User, Merchant, (CartType)1));

        Assert.True(await _repository.ClearCartAsync(User, Merchant));
        Assert.Equal(0, await _repository.GetCartItemCountAsync(User, Merchant));
        // Clearing leaves the type-1 item, and a second clear with nothing left to remove returns
        // false.
        Assert.Equal(1, await _repository.GetCartItemCountAsync(User, Merchant, (CartType)1));
        Assert.False(await _repository.ClearCartAsync(User, Merchant));
    }

    [Fact]
    public async Task ExistingItemIsFoundByItsVariantOrAsTheVariantlessOne()
    {
        var product = DbObjectId.NewId();
        var variant = DbObjectId.NewId();
        var plain = await Add(product);
        var withVariant = await Add(product, variant);

        Assert.Equal(withVariant.Id, (await _repository.FindExistingItemAsync(User, Merchant, product, variant))!.Id);
        Assert.Equal(plain.Id, (await _repository.FindExistingItemAsync(User, Merchant, product, null))!.Id);
        // Null and DbObjectId.Empty both find the variantless item.
        Assert.Equal(plain.Id, (await _repository.FindExistingItemAsync(User, Merchant, product, DbObjectId.Empty))!.Id);
        // An unknown variant finds nothing instead of falling back to the variantless item.
        Assert.Null(await _repository.FindExistingItemAsync(User, Merchant, product, DbObjectId.NewId()));
        Assert.Null(await _repository.FindExistingItemAsync(User, Merchant, product, variant, (CartType)1));
    }

    [Fact]
    public async Task ItemIsReadUpdatedAndDeletedOnlyWithinItsMerchant()
    {
        var item = await Add(DbObjectId.NewId());
        // A wrong merchant or an empty id yields null.
        Assert.Null(await _repository.GetByIdAsync(item.Id, DbObjectId.NewId()));
        Assert.Null(await _repository.GetByIdAsync(DbObjectId.Empty, Merchant));

        var variant = DbObjectId.NewId();
        item.ProductVariantId = variant;
        // The variant change is written back and read under the item's merchant.
        await _repository.UpdateAsync(item);
        Assert.Equal(variant, (await _repository.GetByIdAsync(item.Id, Merchant))!.ProductVariantId);

        // Deleting under another merchant returns false and keeps the item.
        Assert.False(await _repository.DeleteAsync(item.Id, DbObjectId.NewId()));
        Assert.True(await _repository.DeleteAsync(item.Id, Merchant));
        Assert.Null(await _repository.GetByIdAsync(item.Id, Merchant));
    }
}
