/*
 * Passes the OeCore instance to the DataRepository base and adds no queries of its own.
 */
using MongoDB.Driver;
namespace TorroZo.Data.Repositories.Accounts;

public class CustomerRepository: DataRepository
{
    #region Constructor

    public CustomerRepository(OeCore oeCore) : base(oeCore)
    {
    }

    #endregion
    
    #region Methods
    

    #endregion
}
