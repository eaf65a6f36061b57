using GALREVAN.Framework.Business;
using System;
using System.Collections.Generic;

namespace GALREVAN.Metadata.Business.Models
{
    /// <summary>
    /// The filters of a meta class page, on top of the paging and search fields.
    /// </summary>
    public class MetaClassQueryModel : BaseQueryModel
    {
        public Guid? Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public List<string> Codes { get; set; }
    }

    /// <summary>
    /// The key of a meta class, the row type of the page query.
    /// </summary>
    public class MetaClassIdObject
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
    }
}
