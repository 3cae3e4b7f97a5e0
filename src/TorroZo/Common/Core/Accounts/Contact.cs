namespace TorroZo.Common.Core.Accounts;

/// <summary>A person known to the platform (logins and credentials refer to it by id).</summary>
public class Contact : BaseEntity
{
}

public class ContactQuery
{
    public DbObjectId ContactIdQuery { get; set; }
}
