/*
 * Exercises the mail repositories against a core from TestDatabase.NewCore(). One test takes a
 * mail user through password hashing, failed-login counting, lockout, and unlocking by a password
 * change. The other builds a mailbox with nested folders and messages, then checks domain lookup,
 * folder order, soft deletion, search and usage accounting. Every repository is built over the
 * same core, so writes through one are read back through another. The Task.WhenAll calls check
 * that counters updated in parallel lose no writes.
 */
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;

namespace TorroZo.Data.Repositories.Tests.Obelisk;

public class EmailTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this initializer gives every test its own
    /// core.
    /// </summary>
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task MailUserSignsInWithItsPasswordAndLocksAfterFiveFailures()
    {
        var users = new MailUserRepository(_core);
        var id = await users.CreateAsync(new MailUser
        {
            Username = "ada", EmailAddress = "ada@example.com", PasswordHash = MailUserRepository.HashPassword("s3cret"), IsActive = true
        });
        var user = await users.GetByUsernameAsync("ada");
        Assert.True(MailUserRepository.VerifyPassword("s3cret", user.PasswordHash));
        Assert.False(MailUserRepository.VerifyPassword("wrong", user.PasswordHash));
        Assert.True(await users.EmailExistsAsync("ada@example.com"));

        // Each of the five calls reports success, and together they reach the lockout count
        // checked below.
        for (var i = 0; i < 5; i++)
            Assert.True(await users.UpdateLoginInfoAsync(id, loginSuccessful: false));
        user = await users.GetByIdAsync(id);
        Assert.Equal(5, user.FailedLoginAttempts);
        // Comparing with now plus 29 minutes allows for the time that passes between the fifth
        // failure and this check.
        Assert.True(user.AccountLockedUntil > DateTime.UtcNow.AddMinutes(29));

        // A new password unlocks the account.
        Assert.True(await users.UpdatePasswordAsync(id, MailUserRepository.HashPassword("n3w")));
        user = await users.GetByIdAsync(id);
        Assert.Equal(0, user.FailedLoginAttempts);
        Assert.Null(user.AccountLockedUntil);
        Assert.True(MailUserRepository.VerifyPassword("n3w", user.PasswordHash));

        // Failures recorded at the same time each count, so five of them lock the account.
        await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => users.UpdateLoginInfoAsync(id, loginSuccessful: false)));
        user = await users.GetByIdAsync(id);
        Assert.Equal(5, user.FailedLoginAttempts);
        Assert.NotNull(user.AccountLockedUntil);
    }

    [Fact]
    public async Task MailboxHoldsFoldersAndMessagesAndTracksItsUsage()
    {
        var mailboxes = new MailboxRepository(_core);
        var folders = new MailboxFolderRepository(_core);
        var messages = new EmailMessageRepository(_core);
        var mailboxId = await mailboxes.CreateAsync(new Mailbox { UserId = DbObjectId.NewId(), EmailAddress = "ada@example.com" });
        await mailboxes.CreateAsync(new Mailbox { UserId = DbObjectId.NewId(), EmailAddress = "bob@mail.example.com" });
        // The second mailbox's domain ends in "example.com", so a plain suffix match would return
        // two results; only the exact domain matches.
        Assert.Equal("ada@example.com", Assert.Single(await mailboxes.GetByDomainAsync("example.com")).EmailAddress);

        var inbox = await folders.CreateAsync(new MailboxFolder { MailboxId = mailboxId, Name = "INBOX", Path = "INBOX" });
        var work = await folders.CreateAsync(new MailboxFolder
        {
            MailboxId = mailboxId, ParentFolderId = inbox.Id, Name = "Work", Path = "INBOX/Work", ParentPath = "INBOX", SortOrder = 1
        });
        await folders.CreateAsync(new MailboxFolder { MailboxId = mailboxId, Name = "Archive", Path = "Archive", SortOrder = 1 });
        // INBOX has the default sort order and comes first, and Archive and Work both have
        // SortOrder 1. Work was created first but comes last, so the tie is not broken by
        // insertion order.
        Assert.Equal(["INBOX", "Archive", "Work"], (await folders.GetByMailboxIdAsync(mailboxId)).Select(f => f.Name));
        Assert.Equal("Work", Assert.Single(await folders.GetSubFoldersAsync(inbox.Id.ToString())).Name);
        // Without a parent path only top-level folders are searched, so "Work" is found only when
        // "INBOX" is given as its parent.
        Assert.True(await folders.ExistsAsync(mailboxId, "Work", "INBOX"));
        Assert.False(await folders.ExistsAsync(mailboxId, "Work"));
        Assert.True(await folders.ExistsAsync(mailboxId, "Archive"));
        // The delete is soft: a lookup by path no longer finds the folder, but reading it by id
        // returns it with IsDeleted set.
        Assert.True(await folders.DeleteAsync(work.Id.ToString()));
        Assert.Null(await folders.GetByPathAsync(mailboxId, "INBOX/Work"));
        Assert.True((await folders.GetByIdAsync(work.Id.ToString())).IsDeleted);

        // Three messages of 1200, 800 and 500 bytes are created, and the last one is already
        // marked deleted.
        foreach (var (subject, size, deleted) in new[] { ("Invoice 42", 1200L, false), ("Lunch?", 800L, false), ("Old invoice", 500L, true) })
            await messages.CreateAsync(new EmailMessage { MailboxId = mailboxId, Subject = subject, BodyText = "", Size = size, IsDeleted = deleted });
        Assert.Equal("Invoice 42", Assert.Single(await messages.SearchAsync("Invoice")).Subject);
        // The deleted 500-byte message is left out, so usage is 1200 + 800 = 2000.
        Assert.Equal(2000, await mailboxes.CalculateCurrentUsageAsync(mailboxId));

        // Usage never drops below zero.
        Assert.True(await mailboxes.UpdateUsageAsync(mailboxId, 500));
        // Usage is set to 500, and adding -800 would give -300, so the stored value is clamped to
        // 0.
        Assert.True(await mailboxes.IncrementUsageAsync(mailboxId, -800));
        Assert.Equal(0, (await mailboxes.GetByIdAsync(mailboxId)).UsedSize);

        // Increments made at the same time all count.
        await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => mailboxes.IncrementUsageAsync(mailboxId, 100)));
        Assert.Equal(1000, (await mailboxes.GetByIdAsync(mailboxId)).UsedSize);
    }
}
