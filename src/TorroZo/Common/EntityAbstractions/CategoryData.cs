namespace TorroZo.Common.EntityAbstractions;

/// <summary>Base of the data a kind of category carries (the T of CategoryRepository&lt;T&gt;).</summary>
public class CategoryData
{
}
