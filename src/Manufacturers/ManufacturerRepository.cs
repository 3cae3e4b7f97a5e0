/*
 * Declares ManufacturerRepository, which adds nothing beyond passing OeCore to the DataRepository
 * base.
 */
using TorroZo.Common.Manufacturers;

namespace TorroZo.Data.Repositories.Manufacturers;

public class ManufacturerRepository : DataRepository
{
    public ManufacturerRepository(OeCore oeCore) : base(oeCore)
    {
    }
}
