/*
 * Tests zone and record storage in the DNS repository. It covers zone lookup by name regardless of
 * case, listing active zones, and listing a zone's records sorted by name and then type. It also
 * covers filtering records by name and type, and the delete of a record and of a zone.
 */
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Dns;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class DnsRepositoryTests
{
    private readonly DnsRepository _repository = new(TestDatabase.NewCore());

    /// <summary>
    /// A record links to its zone through the string form of the zone's id.
    /// </summary>
    private Task<DnsRecord> RecordAsync(Zone zone, string name, DnsRecordType type) => _repository.SaveRecordAsync(
        new DnsRecord { ZoneId = zone.Id.ToString(), Name = name, Type = type, Status = EntityStatus.Active });

    [Fact]
    public async Task ZoneIsFoundByNameAndListsItsActiveRecordsInOrder()
    {
        var zone = await _repository.SaveZoneAsync(new Zone { Name = "example.com", Status = EntityStatus.Active });
        // exampleXcom differs from example.com only where a dot used as a pattern wildcard would
        // match any character. The name lookup must still return the example.com zone.
        await _repository.SaveZoneAsync(new Zone { Name = "exampleXcom", Status = EntityStatus.Active });
        var www = await RecordAsync(zone, "www", DnsRecordType.CNAME);
        await RecordAsync(zone, "www", DnsRecordType.A);
        await RecordAsync(zone, "mail", DnsRecordType.MX);

        Assert.Equal(zone.Id, (await _repository.GetZoneByNameAsync("Example.COM")).Id);
        Assert.Equal(2, (await _repository.GetActiveZonesAsync()).Count);
        // mail sorts before www, and within the two www records A comes before CNAME.
        Assert.Equal([("mail", DnsRecordType.MX), ("www", DnsRecordType.A), ("www", DnsRecordType.CNAME)],
            (await _repository.GetZoneRecordsAsync(zone.Id)).Select(r => (r.Name, r.Type)));
        Assert.Equal(www.Id, (await _repository.GetRecordsAsync(zone.Id, "WWW", DnsRecordType.CNAME)).Single().Id);

        // After both deletes, the CNAME lookup returns an empty list and the zone is no longer
        // found by name.
        await _repository.DeleteRecordAsync(www.Id);
        await _repository.DeleteZoneAsync(zone.Id);
        Assert.Empty(await _repository.GetRecordsAsync(zone.Id, "www", DnsRecordType.CNAME));
        Assert.Null(await _repository.GetZoneByNameAsync("example.com"));
    }
}
