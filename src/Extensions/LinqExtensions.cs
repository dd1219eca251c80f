/*
 * Sequence helpers plus OrderBy and OrderByDescending overloads that sort by a property named as a
 * string. Each sort finds the property by exact name, builds the lambda x => x.Property, then
 * calls the matching Enumerable or Queryable method through reflection, closed over the element
 * type and the property's type.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Alessandria.Extensions;

internal static class LinqExtensions
{
    internal static IEnumerable<T> WithoutLast<T>(this IEnumerable<T> source)
    {
        // Holds one item back so the last is never yielded; for 1, 2, 3 it yields 1 and 2, and one
        // or zero items yield nothing.
        Queue<T> fifo = new();
        foreach (T item in source)
        {
            fifo.Enqueue(item);
            if (fifo.Count > 1)
                yield return fifo.Dequeue();
        }
    }

    internal static T? RealSingleOrDefault<T>(this IEnumerable<T> source)
    {
        // Unlike SingleOrDefault, more than one item gives default instead of throwing; the source
        // is enumerated twice.
        if (source.Count() == 1) return source.First();

        return default;
    }

    /// <summary>
    /// The match is case-sensitive; an unknown name throws ArgumentException.
    /// </summary>
    static PropertyInfo GetPropertyInfo(Type objType, string name)
    {
        var properties = objType.GetProperties();
        var matchedProperty = properties.FirstOrDefault(p => p.Name == (name));
        if (matchedProperty == null)
            throw new ArgumentException("name");

        return matchedProperty;
    }

    static LambdaExpression GetOrderExpression(Type objType, PropertyInfo pi)
    {
        var paramExpr = Expression.Parameter(objType);
        var propAccess = Expression.PropertyOrField(paramExpr, pi.Name);
        // The untyped Lambda call infers Func<T, TProperty>, the delegate type the generic sort
        // methods expect.
        return Expression.Lambda(propAccess, paramExpr);
    }

    internal static IEnumerable<T> OrderBy<T>(this IEnumerable<T> query, string name)
    {
        var pi = GetPropertyInfo(typeof(T), name);
        var expr = GetOrderExpression(typeof(T), pi);

        // use reflection (not ComponentModel) to mirror LINQ
        var method =
            typeof(Enumerable).GetMethods()
                              .FirstOrDefault(m => m.Name == "OrderBy" && m.GetParameters().Length == 2);
        // The two-parameter overload is the one taking only a key selector; closing it over T and
        // the property type makes its signature match the built lambda.
        var genericMethod
            = method.MakeGenericMethod(typeof(T), pi.PropertyType);
        // Enumerable takes a delegate, so the expression tree is compiled here.
        return (IEnumerable<T>)genericMethod.Invoke(null, new object[] { query, expr.Compile() });
    }

    internal static IQueryable<T> OrderBy<T>(this IQueryable<T> query, string name)
    {
        var pi = GetPropertyInfo(typeof(T), name);
        var expr = GetOrderExpression(typeof(T), pi);

        // use reflection (not ComponentModel) to mirror LINQ
        var method =
            typeof(Queryable).GetMethods()
                             .FirstOrDefault(m => m.Name == "OrderBy" && m.GetParameters().Length == 2);
        var genericMethod
            = method.MakeGenericMethod(typeof(T), pi.PropertyType);
        // Queryable takes the expression tree itself, so a query provider can translate the sort
        // instead of running it in memory.
        return (IQueryable<T>)genericMethod.Invoke(null, new object[] { query, expr });
    }

    /// <summary>
    /// Same steps as the OrderBy overloads, ending in a descending sort.
    /// </summary>
    internal static IEnumerable<T> OrderByDescending<T>(this IEnumerable<T> query, string name)
    {
        var pi = GetPropertyInfo(typeof(T), name);
        var expr = GetOrderExpression(typeof(T), pi);

        // use reflection (not ComponentModel) to mirror LINQ
        var method =
            typeof(Enumerable).GetMethods()
                              .FirstOrDefault(m => m.Name == "OrderByDescending"
                                                   && m.GetParameters().Length == 2);
        var genericMethod
            = method.MakeGenericMethod(typeof(T), pi.PropertyType);
        return (IEnumerable<T>)genericMethod.Invoke(null, new object[] { query, expr.Compile() });
    }

    internal static IQueryable<T> OrderByDescending<T>(this IQueryable<T> query, string name)
    {
        var pi = GetPropertyInfo(typeof(T), name);
        var expr = GetOrderExpression(typeof(T), pi);

        // use reflection (not ComponentModel) to mirror LINQ
        var method =
            typeof(Queryable).GetMethods()
                             .FirstOrDefault(m => m.Name == "OrderByDescending"
                                                  && m.GetParameters().Length == 2);
        var genericMethod
            = method.MakeGenericMethod(typeof(T), pi.PropertyType);
        return (IQueryable<T>)genericMethod.Invoke(null, new object[] { query, expr });
    }
}
