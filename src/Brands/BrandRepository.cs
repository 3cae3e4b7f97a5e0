/*
 * Passes OeCore to the DataRepository base constructor and declares nothing else.
 */
using MongoDB.Driver;
using TorroZo.Common.Brands;
namespace TorroZo.Data.Repositories.Brands;

public class BrandRepository: DataRepository
{

    #region Constructor

    public BrandRepository(OeCore oeCore) : base(oeCore)
    {
        
    }

    #endregion
    
}
