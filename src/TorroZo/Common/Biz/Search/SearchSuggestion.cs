/*
 * A typing suggestion with its normalized text, type, priority and use count; Manual is 0, so a
 * new suggestion is Manual unless set.
 */
using TorroZo.Common.Biz.Shared;

namespace TorroZo.Common.Biz.Search;

/// <summary>A suggestion offered while a customer types a search.</summary>
public class SearchSuggestion : MerchantOwnedEntity
{
    public string Suggestion { get; set; } = "";
    public string NormalizedSuggestion { get; set; } = "";
    public SearchSuggestionType Type { get; set; }
    public bool IsActive { get; set; }
    public int Priority { get; set; }
    public int UseCount { get; set; }
}

public enum SearchSuggestionType
{
    Manual = 0,
    Popular = 1,
    Product = 2,
    Category = 3
}
