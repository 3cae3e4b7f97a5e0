namespace TorroZo.Common.Biz.Customers;

/// <summary>The data of a customer group, a Tag&lt;CustomerGroupData&gt;.</summary>
public class CustomerGroupData
{
}
