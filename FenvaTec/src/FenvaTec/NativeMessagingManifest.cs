namespace FenvaTec
{
    // The property names are the manifest's JSON keys.
    internal class NativeMessagingManifest
    {
        public string name { get; set; } = "";
        public string description { get; set; } = "";
        public string path { get; set; } = "";
        public string type { get; set; } = "";
        public string[] allowed_origins { get; set; } = [];
    }
}
