using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace GALREVAN.Metadata.Entities
{
    /// <summary>
    /// A named, typed definition kept per application; one row of the MetaClasses table.
    /// </summary>
    public class MetaClass
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public string Code { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string MetadataProvider { get; set; }
        public string Type { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public int Order { get; set; }
        public string MetaFieldsJson { get; set; }

        /// <summary>
        /// The meta fields, parsed from and written back to MetaFieldsJson.
        /// </summary>
        [NotMapped]
        public JsonArray MetaFields
        {
            get => string.IsNullOrEmpty(MetaFieldsJson) ? null : JsonNode.Parse(MetaFieldsJson).AsArray();
            set => MetaFieldsJson = value?.ToJsonString();
        }
    }
}
