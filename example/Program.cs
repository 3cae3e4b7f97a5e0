// The library's example: builds OeCore from the environment (TORROZO_MONGO_URL, TORROZO_MONGO_DB),
// stores records through a few repositories and prints what it reads back.
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Common.System;
using TorroZo.Data.Repositories.Directory;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Data.Repositories.System;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DB;

// Every value printed or stored below goes through this one core, so the example touches a single
// database.
var core = OeCore.InstanceDefault;
// DbCentre wraps the core; the Countries collection and SystemSettingRepository use it, while the
// other repositories take the core itself.
var db = new DbCentre(core);
Console.WriteLine($"Database {core.MongoDatabaseName} at {core.MongoUrl}");

// Inserts a country only when none with that name exists, so running the example again adds no
// duplicates.
foreach (var name in new[] { "Norway", "Chile", "Japan" })
    if (!await db.Countries.Where(c => c.Name == name).AnyAsync())
        await db.Countries.InsertOneAsync(new Country { Name = name, Status = EntityStatus.Active });

// Reads the countries back through the repository rather than the collection, sorted by the "name
// asc" string.
var countries = await new CountryRepository(core).GetCountriesAsync(new CountryQuery { Sort = "name asc" });
Console.WriteLine("Countries: " + string.Join(", ", countries.Select(c => c.Name)));

// A new merchant id on each run, so each run creates a new address instead of finding an old one.
var merchantId = RestmeObjectId.NewId();
var addresses = new AddressRepository(core);
var address = await addresses.CreateAsync(new Address { OwnerMerchantId = merchantId, AddressPurpose = AddressPurpose.Billing });
var stored = await addresses.GetByIdAsync(address.Id);
// CreatedOnUtc is not set on the new Address above, so the printed time is whatever the create and
// read path stored; ":u" prints it in universal sortable form.
Console.WriteLine($"Address {stored.Id}: {stored.AddressPurpose}, created {stored.CreatedOnUtc:u}");

var settings = new SystemSettingRepository(db);
await settings.SaveAsync(new SystemSetting { Key = "example.greeting", Category = "example" });
Console.WriteLine("Setting read back: " + (await settings.GetSettingByKeyAsync("example.greeting")).Key);

// NullLogger discards everything the repository logs.
var record = await new DataPopulationRepository(core, NullLogger<DataPopulationRepository>.Instance)
    .FetchDenormalizedRecordAsync("country", "name", "Japan");
// Japan is inserted above when missing, so the lookup has a country to find; the record prints as
// key=value pairs.
Console.WriteLine("Japan as a record: " + string.Join(", ", record!.Select(kv => $"{kv.Key}={kv.Value}")));
