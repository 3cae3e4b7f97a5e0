/*
 * Tests PermissionAuditLogRepository's queries by contact, permission, action and date range and
 * its deletion of old entries. It also tests RolePermissionTemplateRepository, which keeps one
 * template per role and uses a MemoryCache, and StaffImpersonationPermissionRepository's grants,
 * re-grants, revocation and updates within validity windows. Each test runs on its own core.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Security;

namespace TorroZo.Data.Repositories.Tests.Security;

public class SecurityTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    /// <summary>
    /// New ids per test instance keep each test's records apart from the others.
    /// </summary>
    private readonly DbObjectId _contactId = DbObjectId.NewId();
    private readonly DbObjectId _merchantId = DbObjectId.NewId();

    [Fact]
    public async Task GrantsAndRevocationsAreReadBackFromTheAuditLog()
    {
        var log = new PermissionAuditLogRepository(_core);
        var (read, write) = (DbObjectId.NewId(), DbObjectId.NewId());
        var grant = await log.CreateAsync(new PermissionAuditLog
        {
            ContactId = _contactId, MerchantId = _merchantId, Action = PermissionAuditAction.Granted, GrantedPermissionIds = [read, write]
        });
        // The delay makes the revoke's timestamp later than the grant's, which the newest-first
        // order checks below depend on.
        await Task.Delay(5);
        var revoke = await log.CreateAsync(new PermissionAuditLog
        {
            ContactId = _contactId, MerchantId = _merchantId, Action = PermissionAuditAction.Revoked, RevokedPermissionIds = [write]
        });
        await log.CreateAsync(new PermissionAuditLog { ContactId = DbObjectId.NewId(), Action = PermissionAuditAction.Granted });

        // The contact's entries come back newest first, revoke then grant; the third entry belongs
        // to another contact.
        Assert.Equal([revoke.Id, grant.Id], (await log.GetByContactIdAsync(_contactId)).Select(l => l.Id));
        // Skipping 1 and taking 1 leaves the older grant.
        Assert.Equal([grant.Id], (await log.GetByContactIdAsync(_contactId, limit: 1, skip: 1)).Select(l => l.Id));
        // The write permission is in the grant's granted ids and in the revoke's revoked ids, so
        // both entries match.
        Assert.Equal([revoke.Id, grant.Id], (await log.GetByPermissionIdAsync(write)).Select(l => l.Id));
        // The action query is not limited to one contact: both Granted entries count.
        Assert.Equal(2, (await log.GetByActionAsync(PermissionAuditAction.Granted, DateTime.UtcNow.AddMinutes(-1))).Count);
        // The third entry sets no MerchantId, so the merchant filter leaves 2.
        Assert.Equal(2, (await log.GetByDateRangeAsync(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, merchantId: _merchantId)).Count);
        // A cutoff one second ahead makes all three entries older, and the number deleted is
        // returned.
        Assert.Equal(3, await log.DeleteOlderThanAsync(DateTime.UtcNow.AddSeconds(1)));
    }

    [Fact]
    public async Task RoleTemplatesAreUpsertedPerRoleAndReReadAfterChanges()
    {
        // The cache is disposed when the test ends.
        using var cache = new MemoryCache(new MemoryCacheOptions());
        var templates = new RolePermissionTemplateRepository(_core, cache);
        var first = await templates.UpsertByRoleAsync(new RolePermissionTemplate { Role = PlatformRole.MerchantStaff, IsActive = true });
        var again = await templates.UpsertByRoleAsync(new RolePermissionTemplate { Role = PlatformRole.MerchantStaff, IsActive = true });
        // A second upsert for the same role returns the existing template, not a new one.
        Assert.Equal(first.Id, again.Id);

        var permissionIds = new List<DbObjectId> { DbObjectId.NewId() };
        // Updating MerchantStaff's template succeeds and records the modifier. Customer has no
        // template, so its update returns false.
        Assert.True(await templates.UpdatePermissionsAsync(PlatformRole.MerchantStaff, permissionIds, _contactId));
        Assert.False(await templates.UpdatePermissionsAsync(PlatformRole.Customer, permissionIds));

        // The stored template is read directly through DbCentre, bypassing the repository's cache.
        var stored = await new DbCentre(_core).RolePermissionTemplates.Where(t => t.Id == first.Id).FirstOrDefaultAsync();
        Assert.Equal(permissionIds, stored!.PermissionIds);
        Assert.Equal(_contactId, stored.ModifiedBy);
        Assert.Equal(first.Id, Assert.Single(await templates.GetAllActiveAsync()).Id);
    }

    [Fact]
    public async Task ImpersonationIsAllowedOnlyWhileActiveAndInsideItsWindow()
    {
        var impersonation = new StaffImpersonationPermissionRepository(new DbCentre(_core));
        var (staff, other) = (DbObjectId.NewId(), DbObjectId.NewId());
        // The second grant's window opens a day from now.
        var granted = await impersonation.GrantPermissionAsync(staff, _merchantId, StaffImpersonationAccessLevel.ReadOnly, reason: "support");
        await impersonation.GrantPermissionAsync(other, _merchantId, StaffImpersonationAccessLevel.ReadOnly,
            validFromUtc: DateTime.UtcNow.AddDays(1));

        // Granting again to the same pair updates the one record.
        var regranted = await impersonation.GrantPermissionAsync(staff, _merchantId, StaffImpersonationAccessLevel.Full);
        // The re-grant returns the first record's Id, and its access level changes to Full.
        Assert.Equal(granted.Id, regranted.Id);
        Assert.Equal(StaffImpersonationAccessLevel.Full, (await impersonation.GetPermissionAsync(staff, _merchantId))!.AccessLevel);
        // Only the first staff member's window is open, so the future grant is not listed.
        Assert.Equal([staff], (await impersonation.GetStaffWhoCanImpersonateAsync(_merchantId)).Select(p => p.StaffContactId));
        // Filtering by target and IsActive counts both grants, including the one not yet valid.
        Assert.Equal(2, (await impersonation.GetAllWithFilteringAsync(targetMerchantId: _merchantId, isActive: true)).Count);

        Assert.True(await impersonation.RevokePermissionAsync(staff, _merchantId));
        // After revocation the pair's permission is no longer returned.
        Assert.Null(await impersonation.GetPermissionAsync(staff, _merchantId));
        // A grant whose window has not opened yet is revoked too.
        Assert.True(await impersonation.RevokePermissionAsync(other, _merchantId));
        Assert.Empty(await impersonation.GetAllWithFilteringAsync(targetMerchantId: _merchantId, isActive: true));

        // The update makes the grant active again with a new end time, so the pair's lookup finds
        // it again.
        var updated = await impersonation.UpdatePermissionAsync(granted.Id, isActive: true, validUntilUtc: DateTime.UtcNow.AddHours(1));
        Assert.NotNull(updated!.ValidUntilUtc);
        Assert.NotNull(await impersonation.GetPermissionAsync(staff, _merchantId));
        // Updating an unknown id returns null.
        Assert.Null(await impersonation.UpdatePermissionAsync(DbObjectId.NewId()));
    }
}
