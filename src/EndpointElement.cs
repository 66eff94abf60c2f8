namespace Autodesk.Revit.Config.Client.Configuration
{
    /// <summary>
    /// An endpoint as handed to callers. Port is -1 when the configuration gives none.
    /// </summary>
    public class EndpointElement
    {
        public string Host { get; set; }

        public string Scheme { get; set; }

        public int Port { get; set; }

        public string Path { get; set; }
    }
}
