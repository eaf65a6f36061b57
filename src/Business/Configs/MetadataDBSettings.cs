namespace GALREVAN.Metadata.Business.Configs
{
    /// <summary>
    /// The database settings of the metadata service.
    /// </summary>
    public class MetadataDBSettings
    {
        public string ConnectionString { get; set; }
    }
}
