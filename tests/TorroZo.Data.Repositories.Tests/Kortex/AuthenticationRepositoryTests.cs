/*
 * Exercises the authentication repository's three record kinds: API keys, JWT tokens and user
 * sessions. Each test saves records for one user, changes them through usage, revocation,
 * termination or cleanup calls, and reads them back to check status transitions. xUnit builds a
 * new class instance for every test, so _repository and _userId are fresh each time. The exact
 * counts asserted rely on the core from TestDatabase.NewCore holding no earlier records for that
 * user.
 */
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class AuthenticationRepositoryTests
{
    private readonly AuthenticationRepository _repository = new(TestDatabase.NewCore());
    private readonly DbObjectId _userId = DbObjectId.NewId();

    [Fact]
    public async Task ApiKeysAreFoundCountedRevokedAndExpiredAfterThirtyDays()
    {
        var accountId = DbObjectId.NewId();
        // Only k1 carries an account id, so the account lookup must return exactly one key while
        // the user lookup returns all three.
        var key = await _repository.SaveApiKeyAsync(new ApiKey { KeyId = "k1", UserId = _userId, AccountId = accountId, Status = ApiKeyStatus.Active });
        // k2 expired 31 days ago and k3 only 10 days ago, yet after PerformCleanupAsync only k2 is
        // expected to be Expired. Cleanup therefore marks a key expired only once it is more than
        // thirty days past ExpiresAt.
        var old = await _repository.SaveApiKeyAsync(new ApiKey { KeyId = "k2", UserId = _userId, Status = ApiKeyStatus.Active, ExpiresAt = DateTime.UtcNow.AddDays(-31) });
        var recent = await _repository.SaveApiKeyAsync(new ApiKey { KeyId = "k3", UserId = _userId, Status = ApiKeyStatus.Active, ExpiresAt = DateTime.UtcNow.AddDays(-10) });

        // Two calls are made, so RequestCount must count each use and end at 2, with LastUsedAt
        // set.
        await _repository.UpdateApiKeyLastUsedAsync("k1");
        await _repository.UpdateApiKeyLastUsedAsync("k1");
        var used = await _repository.GetApiKeyByKeyIdAsync("k1");
        Assert.Equal((key.Id, 2L), (used.Id, used.RequestCount));
        Assert.NotNull(used.LastUsedAt);
        Assert.Equal(3, (await _repository.GetApiKeysByUserIdAsync(_userId)).Count);
        Assert.Single(await _repository.GetApiKeysByAccountIdAsync(accountId));

        // Deleting is expected to leave the key readable by id with status Revoked, so the record
        // is kept and only its status changes.
        await _repository.DeleteApiKeyAsync(key.Id);
        await _repository.PerformCleanupAsync();
        Assert.Equal(ApiKeyStatus.Revoked, (await _repository.GetApiKeyByIdAsync(key.Id)).Status);
        Assert.Equal(ApiKeyStatus.Expired, (await _repository.GetApiKeyByIdAsync(old.Id)).Status);
        Assert.Equal(ApiKeyStatus.Active, (await _repository.GetApiKeyByIdAsync(recent.Id)).Status);
    }

    [Fact]
    public async Task JwtTokensAreRevokedStampedAndExpired()
    {
        // t2 is already an hour past expiry while t1 and t3 are still valid, so t2 is the only
        // token cleanup may expire.
        await _repository.SaveJwtTokenAsync(new JwtToken { TokenId = "t1", UserId = _userId, Status = JwtTokenStatus.Active, ExpiresAt = DateTime.UtcNow.AddHours(1) });
        await _repository.SaveJwtTokenAsync(new JwtToken { TokenId = "t2", UserId = _userId, Status = JwtTokenStatus.Active, ExpiresAt = DateTime.UtcNow.AddHours(-1) });
        await _repository.SaveJwtTokenAsync(new JwtToken { TokenId = "t3", UserId = _userId, Status = JwtTokenStatus.Active, ExpiresAt = DateTime.UtcNow.AddHours(1) });

        await _repository.RevokeJwtTokenAsync("t1");
        await _repository.UpdateJwtTokenLastUsedAsync("t3");
        // Cleanup runs after the revoke, and t1 must stay Revoked rather than be changed, while t2
        // moves to Expired.
        await _repository.CleanupExpiredJwtTokensAsync();

        var tokens = (await _repository.GetJwtTokensByUserIdAsync(_userId)).ToDictionary(t => t.TokenId);
        Assert.Equal(JwtTokenStatus.Revoked, tokens["t1"].Status);
        Assert.Equal(JwtTokenStatus.Expired, tokens["t2"].Status);
        Assert.Equal(JwtTokenStatus.Active, tokens["t3"].Status);
        Assert.NotNull((await _repository.GetJwtTokenByTokenIdAsync("t3")).LastUsedAt);
    }

    [Fact]
    public async Task SessionsTrackActivityAndOnlyTheNewestAreKept()
    {
        // CreatedAt values are one minute apart, so creation order is s0, s1, s2, s3. Only s0 is
        // already past ExpiresAt.
        for (var i = 0; i < 4; i++)
            await _repository.SaveSessionAsync(new UserSession
            {
                SessionId = "s" + i, UserId = _userId, Status = SessionStatus.Active,
                CreatedAt = DateTime.UtcNow.AddMinutes(i), ExpiresAt = DateTime.UtcNow.AddHours(i == 0 ? -1 : 1)
            });

        // Activity raises RequestCount from 0 to 1 and stores the given address as LastIpAddress.
        await _repository.UpdateSessionActivityAsync("s3", "10.0.0.9");
        var s3 = await _repository.GetSessionBySessionIdAsync("s3");
        Assert.Equal((1L, "10.0.0.9"), (s3.RequestCount, s3.LastIpAddress));

        // Order matters here. Expiring s0 first leaves s1, s2 and s3 active, so keeping the two
        // newest by CreatedAt terminates only s1 with the fixed reason text. s0 stays Expired
        // rather than becoming Terminated.
        await _repository.CleanupExpiredSessionsAsync();
        await _repository.TerminateOldSessionsAsync(_userId, keepCount: 2);
        Assert.Equal(["s2", "s3"], (await _repository.GetActiveSessionsByUserIdAsync(_userId)).Select(s => s.SessionId).Order());
        Assert.Equal(SessionStatus.Expired, (await _repository.GetSessionBySessionIdAsync("s0")).Status);
        var ended = await _repository.GetSessionBySessionIdAsync("s1");
        Assert.Equal((SessionStatus.Terminated, "Exceeded maximum concurrent sessions"), (ended.Status, ended.TerminationReason));
    }
}
