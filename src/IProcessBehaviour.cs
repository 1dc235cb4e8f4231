/*
 * Declares starting, stopping and restarting described processes, and listing a game build's
 * clients; Program calls it from its process and game routes.
 */
using System.Collections.Generic;
using Agent.Models;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;

namespace Agent.Modules;

public interface IProcessBehaviour
{
    StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true);
    StartProcessResult Stop(ProcessDescriptor pd);
    StartProcessResult Restart(ProcessDescriptor pd);
    TResult<List<GameClientInfo>> GetGameClientInfos(string appPath, string buildVersion);
}
