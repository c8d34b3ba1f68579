/*
 * Holds update manifest fields; Version and MsiUrl default to empty strings, the other properties
 * to null.
 */
namespace PrepareADUsers
{
    public sealed class UpdateManifest
    {
        public string Version { get; set; } = "";
        public string MsiUrl { get; set; } = "";
        public string MsiSha256 { get; set; }
        public string ProductCode { get; set; }
        public string Arguments { get; set; }
    }
}
