/*
 * An app path with its artifact manifest, as POST /manifest receives it.
 */
namespace HTTPProtocol.Models.Settings;

public class ManifestInfo
{
    public string AppPath { get; set; }
    public string ArtifactManifest { get; set; }
}
