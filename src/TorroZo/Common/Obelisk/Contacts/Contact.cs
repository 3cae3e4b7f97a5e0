/*
 * Maps one contact card to the obeliskcontact collection and ties it to a user and an address
 * book. The card's fields are kept as flat strings beside VcardData.
 */
namespace TorroZo.Common.Obelisk.Contacts;

/// <summary>
/// A contact card of an address book; soft-deleted through IsDeleted. Stored apart from the
/// Core area's Contact, which has the same class name.
/// </summary>
[DbCollection("obeliskcontact")]
public class Contact : BaseEntity
{
    [DbColumn("user_id")] public DbObjectId UserId { get; set; }
    /// <summary>
    /// AddressBookId and UserId are separate properties, so the class does not ensure the card's
    /// user is the address book's user.
    /// </summary>
    [DbColumn("address_book_id")] public DbObjectId AddressBookId { get; set; }
    /// <summary>
    /// Uid and the other non-nullable strings have no initializer, so they are null on a new
    /// Contact until set.
    /// </summary>
    [DbColumn("uid")] public string Uid { get; set; }
    [DbColumn("first_name")] public string FirstName { get; set; }
    [DbColumn("last_name")] public string LastName { get; set; }
    [DbColumn("email")] public string Email { get; set; }
    [DbColumn("phone")] public string Phone { get; set; }
    [DbColumn("company")] public string Company { get; set; }
    [DbColumn("title")] public string Title { get; set; }
    [DbColumn("address")] public string Address { get; set; }
    [DbColumn("city")] public string City { get; set; }
    [DbColumn("state")] public string State { get; set; }
    [DbColumn("postal_code")] public string PostalCode { get; set; }
    [DbColumn("country")] public string Country { get; set; }
    [DbColumn("website")] public string Website { get; set; }
    [DbColumn("notes")] public string Notes { get; set; }
    [DbColumn("vcard_data")] public string VcardData { get; set; }
    [DbColumn("etag")] public string Etag { get; set; }
    /// <summary>
    /// IsDeleted and DeletedOnUtc are independent properties, so setting one leaves the other
    /// unchanged.
    /// </summary>
    [DbColumn("is_deleted")] public bool IsDeleted { get; set; }
    [DbColumn("deleted_on_utc")] public DateTime? DeletedOnUtc { get; set; }
    /// <summary>
    /// Three timestamps are stored in separate columns, and none of them updates another.
    /// </summary>
    [DbColumn("created_on_utc")] public DateTime CreatedOnUtc { get; set; }
    [DbColumn("modified_on_utc")] public DateTime ModifiedOnUtc { get; set; }
    [DbColumn("last_modified")] public DateTime LastModified { get; set; }
}
