/*
 * Reads one page of payment solutions, optionally narrowed to a single owner merchant, and wraps
 * it in a PaymentSolutionCollection. The query's Sort string picks the order, and its PageIndex
 * and PageSize pick the slice.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Payments;
namespace TorroZo.Data.Repositories.Payments;
public class PaymentSolutionRepository : DataRepository
{
    public PaymentSolutionRepository(OeCore oeCore)
        : base(oeCore) { }

    #region Read

    public async Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(PaymentSolutionQuery paymentSolutionQuery)
    {
        var dbPaymentSolutions = DbCentre.PaymentSolutions;
        if (paymentSolutionQuery.OwnerMerchantId.IsNotNullOrEmpty())
            dbPaymentSolutions = dbPaymentSolutions.Where(ps => ps.OwnerMerchantId == paymentSolutionQuery.OwnerMerchantId);
        // Sort is read as a field and then a direction. An empty Sort becomes "id asc", the first
        // space-separated token is the field, and descending applies if "desc" appears anywhere in
        // the string, so "id desc" orders from the highest Id.
        var sort = paymentSolutionQuery.Sort.IsNullOrEmpty() ? "id asc" : paymentSolutionQuery.Sort;
        var sortExpression = sort.Split(' ', StringSplitOptions.None)[0];
        var isDescending = sort.Contains("desc");
        if (sortExpression == "id")
        {
            dbPaymentSolutions = isDescending
                                  ? dbPaymentSolutions.OrderByDescending(ps => ps.Id)
                                  : dbPaymentSolutions.OrderBy(ps => ps.Id);
        }
        else
        {
            // Any field other than id falls back to ascending Id and ignores the direction, so
            // pages still come in a fixed order.
            dbPaymentSolutions = dbPaymentSolutions.OrderBy(ps => ps.Id);
        }
        // PageIndex counts from 0. For example, PageIndex 2 with PageSize 20 skips 40 rows and
        // returns rows 41 to 60.
        var paymentSolutions = await dbPaymentSolutions
                                   .Skip(paymentSolutionQuery.PageIndex * paymentSolutionQuery.PageSize)
                                   .Take(paymentSolutionQuery.PageSize)
                                   .ToListAsync();
        var paymentSolutionCollection = new PaymentSolutionCollection();
        paymentSolutionCollection.AddRange(paymentSolutions);
        return paymentSolutionCollection;
    }

    #endregion
}
