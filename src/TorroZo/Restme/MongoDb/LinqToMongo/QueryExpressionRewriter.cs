using System.Linq.Expressions;

namespace TorroZo.Restme.MongoDb.LinqToMongo;

/// <summary>
/// Rewrites the calls in a filter that the driver's LINQ cannot translate into ones it can:
/// id.IsOneOf(ids) becomes ids.Contains(id).
/// </summary>
public sealed class QueryExpressionRewriter : ExpressionVisitor
{
    private static readonly QueryExpressionRewriter Instance = new();

    public static Expression<Func<T, bool>> Rewrite<T>(Expression<Func<T, bool>> filter)
        => (Expression<Func<T, bool>>)Instance.Visit(filter);

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (node.Method.DeclaringType == typeof(RestmeObjectId) && node.Method.Name == nameof(RestmeObjectId.IsOneOf))
        {
            var ids = Visit(node.Arguments[0]);
            return Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(RestmeObjectId)], ids, Visit(node.Object!));
        }
        return base.VisitMethodCall(node);
    }
}
