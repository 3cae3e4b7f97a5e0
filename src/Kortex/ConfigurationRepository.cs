/*
 * Walks a tree of configuration entries depth first, giving each entry without an Id a new Id and
 * creation time, refreshing its update time and pointing it at its parent's Id.
 */
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Collections;
using System.Linq;

namespace TorroZo.Data.Repositories.Kortex;

public class ConfigurationRepository : DataRepository, IOEliteDataRepository
{
    public ConfigurationRepository(OeCore oeCore) : base(oeCore)
    {
    }

    private void UpdateConfigurationEntries(List<ConfigurationEntry> entries, RestmeObjectId? parentId)
    {
        foreach (var entry in entries)
        {
            if (entry.Id.IsEmpty)
            {
                entry.Id = RestmeObjectId.NewId();
                entry.CreatedAt = DateTime.UtcNow;
            }

            entry.UpdatedAt = DateTime.UtcNow;
            entry.ParentId = parentId;            
            if (entry.Children?.Any() == true)
            {
                // Runs after the Id is set, so the children of a new entry point at its freshly
                // made Id; top-level entries take the caller's parentId, which may be null.
                UpdateConfigurationEntries(entry.Children, entry.Id);
            }
        }
    }
}
