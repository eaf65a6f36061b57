using System.Linq;

namespace GALREVAN.Metadata.Business.Extensions
{
    public static class QueryStringExtensions
    {
        /// <summary>
        /// One condition, in parentheses, that holds where any of the columns contains the value of the parameter.
        /// </summary>
        public static string BuildContainsQueryString(this string[] columns, string paramName)
        {
            return $" ({string.Join(" OR ", columns.Select(column => $"[{column}] LIKE CONCAT('%', {paramName}, '%')"))})";
        }
    }
}
