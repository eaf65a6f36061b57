// Stands in for the GALREVAN framework, which can't be had here: the members that the library calls.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.Framework.Common
{
    public static class GuidUtils
    {
        /// <summary>
        /// The same string always gives the same Guid: the MD5 of its UTF-8 bytes.
        /// </summary>
        public static Guid GenerateGuidFromString(string input)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }

    public static class QueryUtils
    {
        /// <summary>
        /// Turns a sort such as "FriendlyName" or "-Code,+Type" into "+Field,-Field", keeping only names made of letters, digits and '_'.
        /// </summary>
        public static string FormatSortInput(string sort)
        {
            return string.Join(",", sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(field => (field.StartsWith('-') ? "-" : "+") + field.TrimStart('+', '-').Trim())
                .Where(field => field.Length > 1 && field.Skip(1).All(c => char.IsAsciiLetterOrDigit(c) || c == '_')));
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Orders by each "+Field" (ascending) or "-Field" (descending) in turn.
        /// </summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> source, string sortExpression)
        {
            var expression = source.Expression;
            var method = "OrderBy";
            foreach (var field in sortExpression.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parameter = Expression.Parameter(typeof(T), "x");
                var property = Expression.Property(parameter, field.TrimStart('+', '-'));
                expression = Expression.Call(typeof(Queryable), method + (field.StartsWith('-') ? "Descending" : ""),
                    new[] { typeof(T), property.Type }, expression, Expression.Quote(Expression.Lambda(property, parameter)));
                method = "ThenBy";
            }

            return source.Provider.CreateQuery<T>(expression);
        }
    }
}
