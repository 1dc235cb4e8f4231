/*
 * Holds the latest audio device snapshot, which GET /audio returns, and an audio-update flag.
 */
using HTTPProtocol.Models;

namespace Agent.Modules;

public class AgentInfoService
{
    public MediaInfo CurrentMediaInfo { get; set; }
    public bool UpdatingAudio { get; set; }
}
