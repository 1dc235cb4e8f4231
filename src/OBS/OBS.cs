/*
 * Starts and stops OBS with a scene chosen by settings. Launch first kills every process with the
 * configured OBS process name. It then starts the configured executable from its own folder with
 * the stored arguments plus --scene, and remembers the new process id. Close waits three seconds
 * and kills that remembered id. The path, file name, arguments and both scene names are read once
 * in the constructor, but the scene choice is reread on every Launch.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using Agent.Models;
using Agent.Modules.Processes;
using Agent.Modules.Settings;
using System.Diagnostics;
using Serilog;

namespace Agent.Modules.OBS
{
    public class OBS
    {
		private readonly ILogger _log = Log.ForContext(typeof(OBS));

		private readonly SettingsService _settingsService;
		private readonly ProcessesService _processesService;

        private int _procid;
        private string _path, _obsfilename, _args, _withNameScene, _withoutNameScene;

        public OBS(SettingsService settingsService, ProcessesService processesService)
        {
            _settingsService = settingsService;
            _processesService = processesService;
            _path = _settingsService.Settings.Item().ObsPath;
            _obsfilename = _settingsService.Settings.Item().ObsFilename;
            _args = _settingsService.Settings.Item().ObsArgs;
            _withNameScene = _settingsService.Settings.Item().WithNameSceneName;
            _withoutNameScene = _settingsService.Settings.Item().WithoutNameSceneName;
        }

        public async Task<string> Launch() {
            KillCurrentOBS();

			Process proc = new Process();
			// When ShowNameOnStream is true the with-name scene is picked, and when it is false
			// the without-name scene is picked.
			var scene = _settingsService.Settings.Item().ShowNameOnStream ? _withNameScene : _withoutNameScene;

			var args = _args + " --scene " + scene;
			try
			{
				// The process starts with the OBS folder as its current directory.
				proc.StartInfo.WorkingDirectory = _path;
				proc.StartInfo.FileName = Path.Combine(_path, _obsfilename);
				proc.StartInfo.Arguments = args;
				proc.Start();
				// Close kills only this id, so an OBS started some other way survives Close but
				// not the next Launch.
				_procid = proc.Id;
				return "OBS started";
			}
			catch (Exception e)
			{
				_log.Error(e,"OBS start error");
                return "OBS start error";
            }
		}

        public async Task<string> Close() {

			await Task.Delay(3000);
            try
            {
				_processesService.KillProcessById(_procid);
                return "OBS stopped";
            }
            catch (Exception e)
            {
                
				_log.Error(e, "OBS stop error");
                return "OBS stop error";

            } 
        }

        private void KillCurrentOBS()
        {

            var procs = Process.GetProcessesByName(_settingsService.Settings.Item().ObsProcName);
            foreach(var proc in procs) {
				_processesService.KillProcessById(proc.Id);
			}
        }
    }
}
