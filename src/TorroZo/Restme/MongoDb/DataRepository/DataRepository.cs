using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb.DB;

namespace TorroZo.Restme.MongoDb.DataRepository;

/// <summary>Base of every repository: the core it runs on and a DbCentre over its database.</summary>
public abstract class DataRepository
{
    protected DataRepository() : this(OeCore.InstanceDefault)
    {
    }

    protected DataRepository(OeCore oeCore)
    {
        OeCore = oeCore;
        DbCentre = new DbCentre(oeCore);
    }

    protected OeCore OeCore { get; }

    protected DbCentre DbCentre { get; }
}
