// Stands in for the GALREVAN framework, which can't be had here: the members that the library calls.
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.Framework
{
    /// <summary>
    /// One page of rows, with the count of all rows that met the query.
    /// </summary>
    public class Pagination<T>
    {
        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content.ToList();
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
        }

        public IEnumerable<T> Content { get; }
        public int TotalRecords { get; }
        public int CurrentPage { get; }
        public int PageSize { get; }
    }
}

namespace GALREVAN.Framework.Business
{
    /// <summary>
    /// The paging and search fields of a query.
    /// </summary>
    public class BaseQueryModel
    {
        public int? PageSize { get; set; }
        public int? CurrentPage { get; set; }
        public string Sort { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public List<System.Guid> ListId { get; set; }
    }
}
