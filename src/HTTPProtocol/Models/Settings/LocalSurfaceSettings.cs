/*
 * Path, default arguments and playlist path of a media player program.
 */
namespace HTTPProtocol.Models.Settings;

public class LocalSurfaceSettings
{
    public string MPVPath { get; set; }
    public string MPVstandartArguments { get; set; }
    public string MPVPlaylistPath { get; set; }
}
