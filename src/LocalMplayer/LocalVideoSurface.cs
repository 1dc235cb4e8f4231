/*
 * Runs mpv as a looping local video player over a folder of files. Init reads the player path,
 * extra arguments and playlist folder from settings. It kills every running process named mpv,
 * writes a freshly shuffled playlist.txt into that folder and starts mpv on it. StopPlaylist waits
 * the configured number of seconds and then kills all mpv processes again.
 */
using System;
using Serilog;
using System.Diagnostics;
using Agent.Modules.Settings;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Agent.Modules.Processes;
using System.Threading.Tasks;

namespace Agent.Modules.LocalMplayer {
    public class LocalVideoSurface {
		private readonly ILogger log = Log.ForContext(typeof(LocalVideoSurface));

		private readonly SettingsService _settingsService;
		private readonly ProcessesService _processesService;

		private string _path, _args, _playlistPath;
		private int _delay;

		public LocalVideoSurface(SettingsService settingsService, ProcessesService processesService) {
			_settingsService = settingsService;
			_processesService = processesService;
			// This is a number of seconds that StopPlaylist multiplies by 1000, and it is read
			// only once, so later settings changes don't affect it.
			_delay = settingsService.Settings.Item().DelayBeforeClosePlayer;
		}

		/// <summary>
		/// There is no await here, so InitMpv runs to completion on the caller's thread before the
		/// task is returned.
		/// </summary>
		public async Task<string> Init()
		{
				InitMpv();
			return "Started";
		}

		private void InitMpv() {
			_path = _settingsService.Settings.Item().LocalSurfaceSettings.MPVPath;
			_args = _settingsService.Settings.Item().LocalSurfaceSettings.MPVstandartArguments;
			_playlistPath = _settingsService.Settings.Item().LocalSurfaceSettings.MPVPlaylistPath;

			StartMPVPlayer();
		}

		private void StartMPVPlayer()
		{
            CloseOpened();

            var startInfo = new ProcessStartInfo {
				FileName = _path,
				Arguments = MPVGetVideoArgs(),
				UseShellExecute = true,
				RedirectStandardOutput = false
			};

			// Disposing the Process object only releases its handle, and the launched mpv keeps
			// running.
			using var process = new Process
			{
				StartInfo = startInfo
			};

            process.Start();
            Log.Information($"MPV launched with {startInfo.Arguments}");
		}

		private void SetMPVPlaylist(string path)
		{
			var playlist = Directory.GetFiles(path);
			List<string> shufflePlaylist = new List<string>();
			foreach (string item in playlist)
			{
				// The list file itself is skipped so that an earlier playlist.txt never becomes an
				// entry.
				if (item.Contains("playlist.txt"))
				{
					continue;
				}
				shufflePlaylist.Add(item);
			}
			var rnd = new Random();
			// Sorting by random keys gives a new order on each launch, and the file is overwritten
			// rather than appended.
			var res = shufflePlaylist.OrderBy(item => rnd.Next());

			File.WriteAllLines(Path.Combine(path, "playlist.txt"), res);
		}

		private string MPVGetVideoArgs()
		{
			SetMPVPlaylist(_playlistPath);

			return $"-playlist=\"{Path.Combine(_playlistPath, "playlist.txt")}\" -loop-playlist=inf  -shuffle  " + _args;
		}

		public async Task<string> StopPlaylist() {
            await Task.Delay(1000 * _delay);
            CloseOpened();
			return "Mpv was closed";
        }

		private void CloseOpened() {
            var procs = Process.GetProcessesByName("mpv");
            foreach (var proc in procs) {
                _processesService.KillProcessById(proc.Id);
            }
        }

	}
}
