// Stands in for the GALREVAN framework, which can't be had here: the members that the library calls.
using Dapper;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class DbConnectionExtensions
    {
        /// <summary>
        /// Counts the rows of the table that meet the condition and reads the selected fields of page pageNumber (from 1)
        /// in the order of sortExpression ("+Field" ascending, "-Field" descending).
        /// </summary>
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IDbConnection connection, string table, string selectFieldExpression,
            string conditionExpression, object parameters, int pageNumber, int itemsPerPage, string sortExpression)
        {
            var where = string.IsNullOrWhiteSpace(conditionExpression) ? "" : $" WHERE {conditionExpression}";
            var order = string.Join(", ", sortExpression.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(field => $"[{field.TrimStart('+', '-')}] {(field.StartsWith('-') ? "DESC" : "ASC")}"));
            var queryParameters = new DynamicParameters(parameters);
            queryParameters.Add("PageStart", (pageNumber - 1) * itemsPerPage);
            queryParameters.Add("PageEnd", pageNumber * itemsPerPage);

            var total = await connection.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM [{table}]{where}", queryParameters);
            var rows = await connection.QueryAsync<T>($@"
SELECT {selectFieldExpression} FROM (
    SELECT {selectFieldExpression}, ROW_NUMBER() OVER (ORDER BY {order}) AS [RowNumber] FROM [{table}]{where}
) AS [Paged]
WHERE [RowNumber] > @PageStart AND [RowNumber] <= @PageEnd
ORDER BY [RowNumber]", queryParameters);
            return new Pagination<T>(rows, total, pageNumber, itemsPerPage);
        }
    }
}
