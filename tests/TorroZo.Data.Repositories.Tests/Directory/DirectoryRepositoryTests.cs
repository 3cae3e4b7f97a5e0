/*
 * Tests the directory repositories. Countries, currencies and languages are seeded straight
 * through DbCentre collections; addresses and a generic category tree are created through their
 * repositories. Reference-data queries are checked for status and merchant filtering, keyword
 * matching, zero-based paging and sort strings, and addresses for owner and purpose lookups within
 * a merchant. Categories are checked for the ancestor path each node stores, which is rewritten
 * for the whole subtree when a node moves, and for updates that must not reach another merchant's
 * category.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.EntityAbstractions;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Data.Repositories.Tests.Directory;

public class DirectoryRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    /// <summary>
    /// Each access wraps the same core in a new DbCentre.
    /// </summary>
    private DbCentre Db => new(_core);
    /// <summary>
    /// Static, so every test in the class shares one merchant id, while each test still gets its
    /// own core.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId();

    [Fact]
    public async Task CountriesAreListedActiveOnlyPagedAndSorted()
    {
        foreach (var name in new[] { "Chile", "Austria", "Denmark", "Brazil" })
            await Db.Countries.InsertOneAsync(new Country { Name = name, Status = EntityStatus.Active });
        // Inactive, so it must not appear in the list.
        await Db.Countries.InsertOneAsync(new Country { Name = "Egypt", Status = EntityStatus.Inactive });
        var repository = new CountryRepository(_core);

        // PageIndex is zero-based. By name descending the order is Denmark, Chile, Brazil,
        // Austria, so page 1 of size 2 holds Brazil and Austria.
        var page = await repository.GetCountriesAsync(new CountryQuery { PageIndex = 1, PageSize = 2, Sort = "name desc" });
        Assert.Equal(["Brazil", "Austria"], page.Select(c => c.Name));
        // Without Sort the list is ascending by name.
        var all = await repository.GetCountriesAsync(new CountryQuery { PageSize = 10 });
        Assert.Equal(["Austria", "Brazil", "Chile", "Denmark"], all.Select(c => c.Name));

        Assert.Equal("Chile", (await repository.GetCountryByIdAsync(all[2].Id))!.Name);
        Assert.Null(await repository.GetCountryByIdAsync(DbObjectId.Empty));
    }

    [Fact]
    public async Task CurrenciesAndLanguagesAreFilteredAndSorted()
    {
        await Db.Currencies.InsertOneAsync(new Currency { Name = "Euro", Status = EntityStatus.Active, OwnerMerchantId = Merchant });
        await Db.Currencies.InsertOneAsync(new Currency { Name = "Dollar", Status = EntityStatus.Active, OwnerMerchantId = DbObjectId.NewId() });
        // Disabled, so it is excluded even for its own merchant.
        await Db.Currencies.InsertOneAsync(new Currency { Name = "Yen", Status = EntityStatus.Disabled, OwnerMerchantId = Merchant });
        var currencies = new CurrencyRepository(_core);
        Assert.Equal(["Euro"], (await currencies.GetCurrenciesAsync(new CurrencyQuery { MerchantId = Merchant })).Select(c => c.Name));
        // Without MerchantId, active currencies of any merchant are listed.
        Assert.Equal(["Euro", "Dollar"], (await currencies.GetCurrenciesAsync(new CurrencyQuery { Sort = "name desc" })).Select(c => c.Name));

        foreach (var name in new[] { "English", "Swedish", "Spanish" })
            await Db.Languages.InsertOneAsync(new Language { Name = name, Status = EntityStatus.Active });
        // All three names contain "ish", so none drop out, and they are sorted by name descending.
        var languages = await new LanguageRepository(_core).GetLanguagesAsync(new LanguageQuery { NameKeywords = "ish", Sort = "name desc" });
        Assert.Equal(["Swedish", "Spanish", "English"], languages.Select(l => l.Name));
    }

    [Fact]
    public async Task AddressesAreStoredAndListedByOwnerAndPurpose()
    {
        var contact = DbObjectId.NewId();
        var customer = DbObjectId.NewId();
        var repository = new AddressRepository(_core);
        var billing = await repository.CreateAsync(new Address { OwnerContactId = contact, OwnerMerchantId = Merchant, AddressPurpose = AddressPurpose.Billing });
        // The delay gives shipping a later creation time, which puts it first in the listing.
        await Task.Delay(5);
        var shipping = await repository.CreateAsync(new Address { OwnerContactId = contact, OwnerMerchantId = Merchant, AddressPurpose = AddressPurpose.Shipping });
        await repository.CreateAsync(new Address { OwnerCustomerId = customer, OwnerMerchantId = Merchant, AddressPurpose = AddressPurpose.Billing });

        // Listed newest first; the customer's address is not a contact address and does not
        // appear.
        Assert.Equal([shipping.Id, billing.Id], (await repository.GetByContactIdAsync(contact, Merchant)).Select(a => a.Id));
        Assert.Single(await repository.GetByCustomerIdAsync(customer, Merchant));
        Assert.Equal(shipping.Id, (await repository.GetByPurposeAsync(contact, AddressPurpose.Shipping, Merchant)).Single().Id);
        // An empty merchant id matches nothing.
        Assert.Empty(await repository.GetByContactIdAsync(contact, DbObjectId.Empty));

        Assert.Equal(AddressPurpose.Billing, (await repository.GetByIdAsync(billing.Id)).AddressPurpose);
        Assert.True(await repository.ExistsAsync(billing.Id, Merchant));
        Assert.False(await repository.ExistsAsync(billing.Id, DbObjectId.NewId()));

        billing.AddressPurpose = AddressPurpose.Shipping;
        // SaveAsync updates the existing address, so the contact now has two shipping addresses.
        await repository.SaveAsync(billing);
        Assert.Equal(2, (await repository.GetByPurposeAsync(contact, AddressPurpose.Shipping, Merchant)).Count);
        Assert.True(await repository.DeleteAsync(billing.Id));
        Assert.Null(await repository.GetByIdAsync(billing.Id));
    }

    /// <summary>
    /// An empty payload type, used as the type argument of Category.
    /// </summary>
    public class Shelf : CategoryData;

    [Fact]
    public async Task CategoryTreeKeepsAncestorPathsWhenNodesMove()
    {
        var repository = new CategoryRepository<Shelf>(_core);
        var root = await repository.CreateAsync(new Category<Shelf> { OwnerMerchantId = Merchant, Purpose = "menu", SortOrder = 2 });
        var other = await repository.CreateAsync(new Category<Shelf> { OwnerMerchantId = Merchant, Purpose = "menu", SortOrder = 1 });
        var child = await repository.CreateAsync(new Category<Shelf> { OwnerMerchantId = Merchant, ParentId = root.Id, Purpose = "menu" });
        // The leaf has no Purpose. Its Ancestors run root first: root, then child.
        var leaf = await repository.CreateAsync(new Category<Shelf> { OwnerMerchantId = Merchant, ParentId = child.Id });
        Assert.Equal([root.Id, child.Id], leaf.Ancestors);

        // Root categories of purpose "menu" come by SortOrder ascending: other (1) before root
        // (2). Child has a parent, so it is not a root.
        Assert.Equal([other.Id, root.Id], (await repository.GetRootCategoriesAsync(Merchant, "menu")).Select(c => c.Id));
        Assert.Equal([child.Id], (await repository.GetByParentIdAsync(Merchant, root.Id)).Select(c => c.Id));
        // The leaf lacks the purpose, so only 3 of the 4 categories are listed.
        Assert.Equal(3, (await repository.GetAllAsync(Merchant, "menu")).Count);
        // The ancestors come root first, followed by the category itself.
        Assert.Equal([root.Id, child.Id, leaf.Id], (await repository.GetCategoryWithAncestorsAsync(leaf.Id, Merchant)).Select(c => c.Id));
        // Descendant order is not fixed, so the test sorts: child (false) comes before leaf
        // (true).
        Assert.Equal([child.Id, leaf.Id], (await repository.GetDescendantsAsync(root.Id, Merchant)).Select(c => c.Id).OrderBy(i => i == leaf.Id));

        child.ParentId = other.Id;
        // Moving child also rewrites the leaf's stored path, which now runs through other.
        await repository.UpdateAsync(child);
        Assert.Equal([other.Id, child.Id], (await repository.GetByIdAsync(leaf.Id, Merchant))!.Ancestors);
        Assert.Empty(await repository.GetDescendantsAsync(root.Id, Merchant));

        // An update under another owner, or none, leaves the merchant's category as it is.
        await repository.UpdateAsync(new Category<Shelf> { Id = root.Id, OwnerMerchantId = DbObjectId.NewId(), Purpose = "stolen" });
        // The same id, but with no owner merchant.
        await repository.UpdateAsync(new Category<Shelf> { Id = root.Id, Purpose = "stolen" });
        Assert.Equal("menu", (await repository.GetByIdAsync(root.Id, Merchant))!.Purpose);

        Assert.True(await repository.DeleteAsync(leaf.Id, Merchant));
        Assert.False(await repository.DeleteAsync(leaf.Id, Merchant));
    }
}
