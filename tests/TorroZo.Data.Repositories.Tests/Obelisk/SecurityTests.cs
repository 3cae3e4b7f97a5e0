/*
 * Covers releasing quarantined messages, looking up scheduled scans by status, and filtering,
 * limiting and paging the security audit log. Each test runs against its own core. Audit entries
 * are an hour apart, so each result is identified by its timestamp's hour, which makes the
 * expected filters and newest-first order easy to read.
 */
using TorroZo.Common.Obelisk.AntiVirus;
using TorroZo.Common.Obelisk.Quarantine;
using TorroZo.Common.Obelisk.Security;
using TorroZo.Data.Repositories.Obelisk.AntiVirus;
using TorroZo.Data.Repositories.Obelisk.Quarantine;
using TorroZo.Data.Repositories.Obelisk.Security;

namespace TorroZo.Data.Repositories.Tests.Obelisk;

/// <summary>Quarantine, scheduled scans and the security audit log.</summary>
public class SecurityTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task ReleasingAQuarantinedMessageDeactivatesIt()
    {
        var quarantine = new QuarantineRepository(_core);
        var userId = DbObjectId.NewId();
        var id = await quarantine.CreateAsync(new QuarantineMessage { UserId = userId, Reason = "virus", IsActive = true });

        // Releasing keeps the record: it clears IsActive and sets ReleasedAt, and the message is
        // still listed for its user.
        Assert.True(await quarantine.ReleaseAsync(id));
        var released = await quarantine.GetByIdAsync(id);
        Assert.False(released.IsActive);
        Assert.NotNull(released.ReleasedAt);
        Assert.Single(await quarantine.GetByUserIdAsync(userId.ToString()));
        // An unknown id returns false instead of throwing.
        Assert.False(await quarantine.ReleaseAsync(DbObjectId.NewId().ToString()));
    }

    [Fact]
    public async Task ScheduledScansAreFoundByStatusNameOrNumber()
    {
        var scans = new ScheduledScanRepository(_core);
        var id = await scans.CreateAsync(new ScheduledScan { Status = EntityStatus.Active });
        await scans.CreateAsync(new ScheduledScan { Status = EntityStatus.Disabled });
        // The status can be given by enum name; "Paused" matches neither scan.
        Assert.Equal(id, Assert.Single(await scans.GetByStatusAsync("Active")).Id.ToString());
        Assert.Single(await scans.GetByStatusAsync("10"));
        Assert.Empty(await scans.GetByStatusAsync("Paused"));

        var scan = await scans.GetByIdAsync(id);
        scan!.Status = EntityStatus.Disabled;
        Assert.True(await scans.UpdateAsync(scan));
        // After the update both scans are Disabled and "2" finds both, so a numeric string is
        // compared with the enum's value.
        Assert.Equal(2, (await scans.GetByStatusAsync("2")).Count());
        Assert.True(await scans.DeleteAsync(id));
        // DeleteAsync removes the scan from GetAllAsync, so only the other one is left.
        Assert.Single(await scans.GetAllAsync());
    }

    [Fact]
    public async Task AuditLogsAreReadByUserDateRangeAndSeverityNewestFirst()
    {
        // This repository is built over a DbCentre rather than the core itself.
        var audit = new AuditLogRepository(new DbCentre(_core));
        DbObjectId ada = DbObjectId.NewId(), bob = DbObjectId.NewId();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each entry's index is both its hour offset and its request id suffix: hour 0 is the
        // first user at High, 1 the first user at Low, 2 the second user at High, and 3 the first
        // user at Low.
        var logs = new[] { (ada, "High"), (ada, "Low"), (bob, "High"), (ada, "Low") }
            .Select((log, hour) => new SecurityAuditLog
            {
                UserId = log.Item1, Severity = log.Item2, EventType = "login", RequestId = "req-" + hour, Timestamp = start.AddHours(hour)
            }).ToList();
        foreach (var log in logs)
            await audit.SaveAsync(log);

        // Maps each result to its hour, which identifies the entry.
        static IEnumerable<int> Hours(List<SecurityAuditLog> found) => found.Select(l => l.Timestamp.Hour);
        // The first user's entries come back newest first as 3, 1, 0, and a limit of 2 keeps 3 and
        // 1.
        Assert.Equal([3, 1, 0], Hours(await audit.GetAuditLogsByUserIdAsync(ada)));
        Assert.Equal([3, 1], Hours(await audit.GetAuditLogsByUserIdAsync(ada, limit: 2)));
        // Both range bounds are inclusive: hours 1 to 2 return 2 and 1.
        Assert.Equal([2, 1], Hours(await audit.GetAuditLogsByDateRangeAsync(start.AddHours(1), start.AddHours(2))));
        // Hours 0 to 3 give 3, 2, 1, 0 newest first. Page 2 with a limit of 1 is the second item,
        // hour 2, so pages count from 1.
        Assert.Equal([2], Hours(await audit.GetAuditLogsByDateRangeAsync(start, start.AddHours(3), page: 2, limit: 1)));
        Assert.Equal([2, 0], Hours(await audit.GetSecurityEventsBySeverityAsync("High")));
        // A resource lookup pairs the event type with the request id, which picks out the entry at
        // hour 2.
        Assert.Equal([2], Hours(await audit.GetAuditLogsByResourceAsync("login", "req-2")));
        // SaveAsync sets Id on the object it is given, since logs[1].Id is read after saving.
        Assert.Equal("Low", (await audit.GetAuditLogByIdAsync(logs[1].Id))!.Severity);
    }
}
