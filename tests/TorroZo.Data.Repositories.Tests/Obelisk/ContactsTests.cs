/*
 * Tests address books and contacts together. A book is created, then renamed and made the user's
 * default. Three contacts are added, then searched, looked up by email, updated and deleted.
 * Search and count take the book id as a string, and the final counts show that deleted contacts
 * are left out.
 */
using TorroZo.Common.Obelisk.Contacts;
using TorroZo.Data.Repositories.Obelisk.Contacts;

namespace TorroZo.Data.Repositories.Tests.Obelisk;

public class ContactsTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task AddressBookHoldsSearchableContactsUntilTheyAreDeleted()
    {
        var books = new AddressBookRepository(_core);
        var contacts = new ContactRepository(_core);
        var userId = DbObjectId.NewId();
        var book = new AddressBook { UserId = userId, Name = "Personal" };
        Assert.True(await books.CreateAsync(book));
        book.Name = "Friends";
        book.IsDefault = true;
        Assert.True(await books.UpdateAsync(book));
        Assert.Equal("Friends", (await books.GetDefaultAddressBookAsync(userId.ToString()))?.Name);

        // Two contacts share one email domain and the third has another, so a domain search
        // returns two of the three.
        foreach (var (first, last, email, company) in new[]
                 {
                     ("Ada", "Lovelace", "ada@example.com", "Analytical"), ("Alan", "Turing", "alan@example.com", "Bletchley"),
                     ("Grace", "Hopper", "grace@navy.mil", "Navy")
                 })
            Assert.True(await contacts.CreateAsync(new Contact
            {
                UserId = userId, AddressBookId = book.Id, FirstName = first, LastName = last, Email = email, Company = company
            }));

        var bookId = book.Id.ToString();
        // The upper-case search text still finds both contacts of that domain, so search ignores
        // case and matches part of a field.
        Assert.Equal(["Ada", "Alan"], (await contacts.SearchContactsAsync(bookId, "EXAMPLE")).Select(c => c.FirstName).Order());
        // hop matches part of one last name only, so exactly one contact comes back.
        Assert.Equal("Grace", Assert.Single(await contacts.SearchContactsAsync(bookId, "hop")).FirstName);

        var grace = Assert.Single(await contacts.GetContactsByEmailAsync("grace@navy.mil", userId.ToString()));
        grace.Phone = "555-0100";
        // The changed phone is persisted and read back by id.
        Assert.True(await contacts.UpdateAsync(grace));
        Assert.Equal("555-0100", (await contacts.GetByIdAsync(grace.Id.ToString())).Phone);

        // A deleted contact is no longer found, counted or deletable.
        Assert.True(await contacts.DeleteAsync(grace.Id.ToString()));
        Assert.Null(await contacts.GetByIdAsync(grace.Id.ToString()));
        // The book's count falls from three to two.
        Assert.Equal(2, await contacts.GetContactCountAsync(bookId));
        Assert.False(await contacts.DeleteAsync(grace.Id.ToString()));
        // The per-user list also leaves the deleted contact out.
        Assert.Equal(2, (await contacts.GetByUserIdAsync(userId.ToString())).Count);
    }
}
