/*
 * Stores and queries shopping cart items in a MongoDB collection, scoping most operations by
 * merchant and, for cart-wide ones, by user and cart type as well. Reads go through the
 * DbCentre.CartItems query helpers, while inserts, replacements, deletes and counts use the driver
 * collection with filter builders. CreateAsync assigns the id and timestamp itself, and
 * UpdateAsync replaces the whole stored document matched only by its id.
 */
using MongoDB.Driver;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Shared;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Websites;

public class CartItemRepository : DataRepository
{
    public CartItemRepository(Common.Global.OeCore oeCore) : base(oeCore)
    {
    }

    public async Task<List<CartItem>> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId,
        CartType cartType = CartType.Normal)
    {
        // Results come newest first by AddedOnUtc; CartType is stored as an int, so the enum is
        // cast for the comparison.
        var carts = await DbCentre.CartItems.Where(c =>
                c.UserId == userId && c.MerchantId == merchantId && c.CartType == (int)cartType)
            .OrderByDescending(c => c.AddedOnUtc)
            .ToListAsync();

        // Falls back to an empty list so callers can iterate without a null check.
        return carts ?? [];
    }

    public async Task<CartItem?> GetByIdAsync(DbObjectId cartItemId, DbObjectId merchantId)
    {
        // An id for which IsNullOrEmpty holds returns null without querying the collection.
        if (cartItemId.IsNullOrEmpty()) return null;

        return await DbCentre.CartItems
            .Where(c => c.Id == cartItemId && c.MerchantId == merchantId)
            .FetchAsync();
    }

    public async Task<CartItem?> FindExistingItemAsync(DbObjectId userId, DbObjectId merchantId,
        DbObjectId productId, DbObjectId? variantId, CartType cartType = CartType.Normal)
    {
        // With a usable variant id, only that exact variant matches; otherwise only items with no
        // variant (null or Empty) match, so a product's plain item and its variant items stay
        // separate cart lines.
        if (variantId != null && !variantId.Value.IsNullOrEmpty())
        {
            return await DbCentre.CartItems
                .Where(c => c.UserId == userId && c.MerchantId == merchantId &&
                            c.ProductId == productId && c.CartType == (int)cartType &&
                            c.ProductVariantId == variantId.Value)
                .FetchAsync();
        }

        return await DbCentre.CartItems
            .Where(c => c.UserId == userId && c.MerchantId == merchantId &&
                        c.ProductId == productId && c.CartType == (int)cartType &&
                        (c.ProductVariantId == null || c.ProductVariantId == DbObjectId.Empty))
            .FetchAsync();
    }

    public async Task<CartItem> CreateAsync(CartItem cartItem)
    {
        // Any id the caller set is overwritten, so each call inserts a new document.
        cartItem.Id = DbObjectId.NewId();
        cartItem.AddedOnUtc = DateTime.UtcNow;
        await DbCentre.GetCollection<CartItem>().InsertOneAsync(cartItem);
        return cartItem;
    }

    public async Task<CartItem> UpdateAsync(CartItem cartItem)
    {
        var collection = DbCentre.GetCollection<CartItem>();
        var filter = Builders<CartItem>.Filter.Eq(c => c.Id, cartItem.Id);
        // With upsert off, an id that matches no document writes nothing, yet the passed item is
        // still returned as if saved.
        var options = new ReplaceOptions { IsUpsert = false };
        await collection.ReplaceOneAsync(filter, cartItem, options);
        return cartItem;
    }

    public async Task<bool> DeleteAsync(DbObjectId cartItemId, DbObjectId merchantId)
    {
        var collection = DbCentre.GetCollection<CartItem>();
        var filter = Builders<CartItem>.Filter.And(
            Builders<CartItem>.Filter.Eq(c => c.Id, cartItemId),
            Builders<CartItem>.Filter.Eq(c => c.MerchantId, merchantId)
        );
        var result = await collection.DeleteOneAsync(filter);
        // Returns false when no item matched both the id and the merchant.
        return result.DeletedCount > 0;
    }

    public async Task<bool> ClearCartAsync(DbObjectId userId, DbObjectId merchantId,
        CartType cartType = CartType.Normal)
    {
        var collection = DbCentre.GetCollection<CartItem>();
        var filter = Builders<CartItem>.Filter.And(
            Builders<CartItem>.Filter.Eq(c => c.UserId, userId),
            Builders<CartItem>.Filter.Eq(c => c.MerchantId, merchantId),
            Builders<CartItem>.Filter.Eq(c => c.CartType, (int)cartType)
        );
        var result = await collection.DeleteManyAsync(filter);
        // Also returns false when the cart was already empty.
        return result.DeletedCount > 0;
    }

    public async Task<int> GetCartItemCountAsync(DbObjectId userId, DbObjectId merchantId,
        CartType cartType = CartType.Normal)
    {
        var collection = DbCentre.GetCollection<CartItem>();
        var filter = Builders<CartItem>.Filter.And(
            Builders<CartItem>.Filter.Eq(c => c.UserId, userId),
            Builders<CartItem>.Filter.Eq(c => c.MerchantId, merchantId),
            Builders<CartItem>.Filter.Eq(c => c.CartType, (int)cartType)
        );
        var count = await collection.CountDocumentsAsync(filter);
        // CountDocumentsAsync yields a long, narrowed here to int.
        return (int)count;
    }
}
