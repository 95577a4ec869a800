namespace RENBETIX.Extensions.ClientCore.Abstracts.Models
{
    /// <summary>
    /// Grundkonfiguration eines HttpClients, die ein Builder anpassen kann
    /// </summary>
    public class HttpClientBaseConfigurationModel
    {
        public string BaseAddress { get; set; }
    }
}
