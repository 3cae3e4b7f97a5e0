/*
 * Reads and writes brand tags in MongoDB through DbCentre. The list queries return only active
 * brands, while lookups by id or name ignore status. Writes store the whole brand object and
 * return the same instance.
 */
using MongoDB.Driver;
using TorroZo.Common.Apex.ProductCatalog.Brand.Models;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Products;

public class BrandRepository(OeCore? oeCore) : DataRepository(oeCore)
{
    public async Task<TagCollection<BrandData>> GetBrandsAsync()
    {
        // Only active brands, ordered by name, are copied into a TagCollection.
        var brands = (await DbCentre.Brands.Where(b => b.Status == ObjectStatus.Active).OrderBy(b => b.Name)
            .ToListAsync())!;
        var brandCollection = new TagCollection<BrandData>();
        brandCollection.AddRange(brands);
        return brandCollection;
    }

    public async Task<Tag<BrandData>?> GetBrandAsync(string id)
    {
        var filter = Builders<Tag<BrandData>>.Filter.Eq(b => b.Id, id);
        return await DbCentre.GetCollection<Tag<BrandData>>().Find(filter).FirstOrDefaultAsync();
    }

    public async Task<Tag<BrandData>?> GetBrandByNameAsync(string name)
    {
        // Exact name match; if several brands share a name, whichever comes first is returned.
        return await DbCentre.Brands.Where(b => b.Name == name).FirstOrDefaultAsync();
    }

    public async Task<List<Tag<BrandData>>?> GetBrandsByManufacturerAsync(string manufacturerId)
    {
        // A malformed id throws here rather than yielding an empty list.
        if (!DbObjectId.TryParse(manufacturerId, out var mfgId))
            throw new ArgumentException("Invalid manufacturer ID format");

        return await DbCentre.Brands
            .Where(b => b.TagData != null && b.TagData.ManufacturerId == mfgId && b.Status == ObjectStatus.Active)
            .ToListAsync();
    }

    public async Task<Tag<BrandData>?> CreateAsync(Tag<BrandData> brand)
    {
        await DbCentre.GetCollection<Tag<BrandData>>().InsertOneAsync(brand);
        return brand;
    }

    public async Task<Tag<BrandData>?> UpdateAsync(Tag<BrandData> brand)
    {
        // Replaces the whole document matched by id without upserting, so an unknown id changes
        // nothing yet the argument is still returned.
        await DbCentre.GetCollection<Tag<BrandData>>().ReplaceOneAsync(b => b.Id == brand.Id, brand);
        return brand;
    }
}
