namespace TorroZo.Common.Sites;

/// <summary>A site of the old catalogue, found by its lower-case default domain name.</summary>
public class Site : BaseEntity
{
    public string DefaultDomainName { get; set; } = "";
}
