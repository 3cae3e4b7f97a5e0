/*
 * Tests the email account and email message repositories over one core. Accounts are checked for
 * active-only listing, lookup by address, counters and a delete that frees the address again.
 * Messages are checked for paging with search and sender filters, thread grouping and read
 * metadata. The message delete works in two steps: the first moves a message to the trash, the
 * second marks it deleted, and folder counts are checked after each step.
 */
using TorroZo.Common.Communications;
using TorroZo.Data.Repositories.Communications;

namespace TorroZo.Data.Repositories.Tests.Communications;

public class CommunicationsTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchantId = DbObjectId.NewId();

    [Fact]
    public async Task EmailAccountsAreListedPerMerchantAndUserUntilSoftDeleted()
    {
        var accounts = new EmailAccountRepository(_core);
        var userId = DbObjectId.NewId();
        // This account is active; the second one is left inactive.
        var sales = await accounts.CreateAsync(new EmailAccount { OwnerMerchantId = _merchantId, UserId = userId, Email = "sales@shop.example", IsActive = true });
        // The short delay gives the two accounts distinct creation times, so their order is fixed.
        await Task.Delay(5);
        var old = await accounts.CreateAsync(new EmailAccount { OwnerMerchantId = _merchantId, UserId = userId, Email = "old@shop.example" });

        // The merchant listing returns active accounts only.
        Assert.Equal([sales.Id], (await accounts.GetByMerchantIdAsync(_merchantId)).Select(a => a.Id));
        // includeInactive adds the old account, and the list is ordered newest first.
        Assert.Equal([old.Id, sales.Id], (await accounts.GetByUserIdAsync(userId, _merchantId, includeInactive: true)).Select(a => a.Id));
        Assert.Equal(sales.Id, (await accounts.GetByEmailAsync("sales@shop.example", _merchantId))!.Id);
        Assert.True(await accounts.EmailExistsAsync("sales@shop.example", _merchantId));
        // Passing sales.Id as the id to ignore stops the account's own address from counting as
        // taken.
        Assert.False(await accounts.EmailExistsAsync("sales@shop.example", _merchantId, sales.Id));

        await accounts.UpdateUnreadCountAsync(sales.Id, 3);
        await accounts.UpdateQuotaUsedAsync(sales.Id, 1024);
        var read = await accounts.GetByIdAsync(sales.Id, _merchantId);
        Assert.Equal((3, 1024L), (read!.UnreadCount, read.QuotaUsed));

        Assert.True(await accounts.DeleteAsync(sales.Id, _merchantId));
        Assert.False(await accounts.DeleteAsync(sales.Id, _merchantId));
        // Once deleted, the account cannot be deleted again and its address no longer counts as
        // existing.
        Assert.False(await accounts.EmailExistsAsync("sales@shop.example", _merchantId));
    }

    [Fact]
    public async Task MessagesAreFilteredCountedAndDeletedThroughTheTrash()
    {
        var messages = new EmailMessageRepository(_core);
        var accountId = DbObjectId.NewId();
        var received = DateTime.UtcNow;
        var created = new List<EmailMessage>();
        // Three messages are received a minute apart in this order. Both invoice mails share
        // thread "t-Invoice 12" because "Re: " is stripped from the subject.
        foreach (var (subject, from, folder, isRead) in new[]
                 {
                     ("Invoice 12", "billing@vendor.example", EmailFolder.Inbox, false), ("Lunch?", "ann@example.com", EmailFolder.Inbox, true),
                     ("Re: Invoice 12", "billing@vendor.example", EmailFolder.Archive, false)
                 })
            created.Add(await messages.CreateAsync(new EmailMessage
            {
                AccountId = accountId, Subject = subject, From = new EmailAddress { Email = from }, Folder = folder, IsRead = isRead,
                ThreadId = "t-" + subject.Replace("Re: ", ""), ReceivedAt = received = received.AddMinutes(1), BodyPlainText = new string('x', 200)
            }));

        // The snippet keeps 150 of the 200 body characters.
        Assert.Equal(150, created[0].Snippet!.Length);
        // "Invoice" matches two subjects. With limit 1 the page holds the latest received,
        // created[2], while the total stays 2.
        var (page, total) = await messages.GetByAccountIdAsync(accountId, searchTerm: "Invoice", limit: 1);
        Assert.Equal((2, created[2].Id), (total, Assert.Single(page).Id));
        // The only unread inbox message is "Invoice 12": "Lunch?" is read and the reply is
        // archived.
        Assert.Equal(1, (await messages.GetByAccountIdAsync(accountId, EmailFolder.Inbox, isUnread: true)).totalCount);
        Assert.Equal(2, (await messages.GetByAccountIdAsync(accountId, fromEmail: "billing@vendor.example")).totalCount);
        // Thread messages come back in receiving order, oldest first.
        Assert.Equal([created[0].Id, created[2].Id], (await messages.GetByThreadIdAsync("t-Invoice 12", accountId)).Select(m => m.Id));

        await messages.UpdateMetadataAsync(created[0].Id, isRead: true, labels: ["paid"]);
        var invoice = await messages.GetByIdAsync(created[0].Id, accountId);
        // Marking a message read also stamps ReadAt, and the given labels become its labels.
        Assert.True(invoice!.IsRead && invoice.ReadAt != null && invoice.Labels.SequenceEqual(["paid"]));
        // Only the archived reply is still unread.
        Assert.Equal(1, await messages.GetUnreadCountAsync(accountId));

        // The first delete moves to the trash, the second marks the message deleted.
        Assert.Equal(1, await messages.MoveToFolderAsync([created[1].Id], EmailFolder.Spam));
        Assert.Equal(2, await messages.DeleteAsync([created[0].Id, created[1].Id], accountId));
        Assert.Equal(2, (await messages.GetCountsByFolderAsync(accountId))[EmailFolder.Trash]);
        // created[0] is already in the trash, so this delete marks it deleted and drops it from
        // the trash count.
        Assert.Equal(1, await messages.DeleteAsync([created[0].Id], accountId));
        var counts = await messages.GetCountsByFolderAsync(accountId);
        // The trash keeps "Lunch?", the archive keeps the reply, and the inbox is empty.
        Assert.Equal((1, 1, 0), (counts[EmailFolder.Trash], counts[EmailFolder.Archive], counts[EmailFolder.Inbox]));
        Assert.Equal(1, (await messages.GetUnreadCountsByFolderAsync(accountId))[EmailFolder.Archive]);
    }
}
