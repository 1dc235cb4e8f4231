/*
 * Answers queries about the local VR setup and the game builds folder. The SteamVR, Virtual
 * Desktop and bHaptics lookups prefer the descriptor ProcessesService already tracks, and
 * otherwise build one from the watcher's process id and executable path. The methods that join
 * BuildsPath with caller-supplied parts check the result with IsWithinBuildsPath before touching
 * the disk. BackupManifest and RestorePreviousManifest share the Manifest_ddMMyyyy_HHmmss.json
 * naming, which UploadManifest relies on to roll back a failed write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Serilog;
using System.Security.Cryptography;
using System.IO;
using HTTPProtocol.Models.Settings;
using Valve.VR;
using Agent.Modules.SteamVR;
using Agent.Modules.Settings;
using Agent.Modules.VirtualDesktop;
using Agent.Modules.Processes;
using Agent.Models;
using Agent.Modules.bHaptics;
using HTTPProtocol.Models.SteamVR;

namespace Agent.Modules.SoftwareInfo {
	public class SoftwareInfoService : IDisposable
	{
		private readonly ILogger log = Log.ForContext(typeof(SoftwareInfoService));

		private readonly ProcessesService _processesService;
		private readonly SettingsService _settingService;
		private readonly OpenVrApi _openVrApi;
		private readonly SteamVRProcessInfo _steamVRProcessInfo;

		private readonly string _manifestName = "Manifest.json";

		public SoftwareInfoService(ProcessesService processesService, SettingsService settingService, OpenVrApi openVrApi, SteamVRProcessInfo steamVRProcessInfo)
		{
			_processesService = processesService;
			_settingService = settingService;
			_openVrApi = openVrApi;
			_steamVRProcessInfo = steamVRProcessInfo;
		}

		internal OpenVrInfo GetCurrentOpenVrInfo()
		{
			return new OpenVrInfo
			{
				TrackedDevices = _openVrApi.TrackedDevices?.Select(td => new HTTPProtocol.Models.SteamVR.TrackedDevice
				{
					BatteryValue = td.BatteryValue,
					DongleSerialNumber = td.DongleSerialNumber,
					Index = td.Index,
					IsCharging = td.IsCharging,
					IsTracked = td.IsTracked,
					SerialNumber = td.SerialNumber,
					Type = td.Type
				}).ToList(),
				CurrentUniverseId = _openVrApi.CurrentUniverseId,
				MultiverseLastUpdate = _openVrApi.GetMultiverseLastUpdate(),
				SteamVrProcess = GetProcessDescriptor()
			};

		}
		public ProcessDescriptor GetProcessDescriptor()
		{
			// When the watcher has no process id, SteamVR counts as not running and null is
			// returned.
			if (_steamVRProcessInfo.Watcher.Model.ProcessId != null)
			{
				if (_processesService.Processes.Values.Any(pd => pd.Name == "SteamVR"))
				{
					return _processesService.ByName("SteamVR");
				}
				else
				{
					// This descriptor is built on the spot, with the PID narrowed to int.
					return new ProcessDescriptor
					{
						IsRun = true,
						Name = "SteamVR",
						PID = (int)_steamVRProcessInfo.Watcher.Model.ProcessId.Value,
						Path = _steamVRProcessInfo.Watcher.Model.ExePath
					};
				}
			}
			return null;
		}

		public ProcessDescriptor GetVirtualDesktopProcessDescriptor()
		{
			if (VirtualDesktopProcessInfo.Instance.Model.ProcessId != null)
			{
				if (_processesService.Processes.Values.Any(pd => pd.Name == "VirtualDesktop.Streamer"))
				{
					return _processesService.ByName("VirtualDesktop.Streamer");
				}
				else
				{
					// This follows the same pattern as GetProcessDescriptor, using the singleton
					// watcher.
					return new ProcessDescriptor
					{
						IsRun = true,
						Name = "VirtualDesktop.Streamer",
						PID = (int)VirtualDesktopProcessInfo.Instance.Model.ProcessId.Value,
						Path = VirtualDesktopProcessInfo.Instance.Model.ExePath
					};
				}
			}
			return null;
		}

		public ProcessDescriptor GetBhapticsPlayerProcessDescriptor()
		{
			if (BhapticsPlayerProcessInfo.Instance.Model.ProcessId != null)
			{
				if (_processesService.Processes.Values.Any(pd => pd.Name == "BhapticsPlayer"))
				{
					return _processesService.ByName("BhapticsPlayer");
				}
				else
				{
					return new ProcessDescriptor
					{
						IsRun = true,
						Name = "BhapticsPlayer",
						PID = (int)BhapticsPlayerProcessInfo.Instance.Model.ProcessId.Value,
						Path = BhapticsPlayerProcessInfo.Instance.Model.ExePath
					};
				}
			}
			return null;
		}

		public string GetGameManifest(string path, string version)
		{
			var buildsPath = _settingService.Settings.Item().BuildsPath;
			var manifestPath = Path.Combine(buildsPath, path, version, _manifestName);
			// Rejects names that climb out with "..", and rooted names, which make Path.Combine
			// drop the builds path.
			if (!IsWithinBuildsPath(buildsPath, manifestPath))
				return null;
			if (!File.Exists(manifestPath))
				return null;
			return File.ReadAllText(manifestPath);
		}

		public List<string> GetGameManifestList()
		{
			var buildsPath = _settingService.Settings.Item().BuildsPath;
			if (!Directory.Exists(buildsPath))
			{
				log.Error($"The directory '{buildsPath}' does not exist.");
				return new List<string>();
			}

			var manifests = new List<string>();

			try
			{
				var dirs = Directory.GetDirectories(buildsPath);
				foreach (var pathToGame in dirs)
				{
					var gameDirs = Directory.GetDirectories(pathToGame);
					foreach (var pathToVersion in gameDirs)
					{
						// When BuildsPath is absolute the directory entries are already full
						// paths, so Path.Combine keeps only pathToVersion and the file name.
						var manifestPath = Path.Combine(buildsPath, pathToGame, pathToVersion, _manifestName);

						log.Information(manifestPath);

						if (!File.Exists(manifestPath))
						{
							continue;
						}

						var manifest = File.ReadAllText(manifestPath);
						// Strips the game folder and separator to leave the folder name, e.g.
						// "C:\Builds\Game\1.2" with pathToGame "C:\Builds\Game" gives "1.2".
						var version = pathToVersion.Replace(pathToGame + Path.DirectorySeparatorChar, "");

						// The version field the manifest uses is filled with the folder name only
						// where the text is exactly "Key": "" with one space. Other spacing, or an
						// existing value, is left unchanged.
						if (!manifest.Contains("BuildVersion"))
						{
							manifest = manifest.Replace("\"Version\": \"\"", $"\"Version\": \"{version}\"");
						}
						else
						{
							manifest = manifest.Replace("\"BuildVersion\": \"\"", $"\"BuildVersion\": \"{version}\"");
						}

						manifests.Add(manifest);
					}
				}
			}
			catch (DirectoryNotFoundException ex)
			{
				// Only this exception is caught, and manifests read before it are still returned.
				log.Error($"Directory not found: {ex.Message}");
			}

			return manifests;
		}

		public string GetIpAddress()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var ip in host.AddressList)
			{
				// Returns the first IPv4 address in the order the host entry lists them, skipping
				// IPv6, or null if there is none.
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the path of Tracking.ini in the Saved/Config/WindowsNoEditor folder, creating
		/// the folder if needed.
		/// </summary>
		public string PathToTrackingIni(string gamePath, string build)
		{

			var buildPath = Path.Combine(_settingService.Settings.Item().BuildsPath, gamePath, build, "WindowsNoEditor");

			if (!IsWithinBuildsPath(_settingService.Settings.Item().BuildsPath, buildPath))
			{
				log.Error($"Path '{buildPath}' is outside of the builds directory.");
				return null;
			}

			try
			{
				var windows = Directory.GetDirectories(buildPath);
				foreach (string s in windows)
				{
					// In GetDirectories order, the last subfolder whose full path lacks "Engine"
					// wins, and if there is none the path stays at WindowsNoEditor itself.
					if (!s.Contains("Engine"))
						buildPath = s;
				}
				var configPath = Path.Combine(buildPath, "Saved", "Config", "WindowsNoEditor");
				// The folder is created here, so calling this method or GetTrackingIniMD5 can add
				// folders even when no Tracking.ini exists.
				if (!Directory.Exists(configPath))
					Directory.CreateDirectory(configPath);

				return Path.Combine(configPath, "Tracking.ini");
			}
			catch (Exception ex)
			{
				log.Error(ex.Message);
				return null;
			}
		}

		public string GetTrackingIniMD5(string gamepath, string build)
		{
			var path = PathToTrackingIni(gamepath, build);
			if (path == null)
			{
				return null;
			}

			if (!File.Exists(path))
				return null;

			log.Information(path);

			try
			{
				var text = File.ReadAllText(path);
				// The text is trimmed first so leading or trailing whitespace doesn't change the
				// hash. ASCII encoding then turns non-ASCII characters into '?' before hashing.
				var result = text.Trim();

				using (MD5 md5 = MD5.Create())
				{
					byte[] inputBytes = Encoding.ASCII.GetBytes(result);
					byte[] hash = md5.ComputeHash(inputBytes);
					// BitConverter gives pairs like "0A-1B", and removing the dashes leaves 32
					// uppercase hex digits.
					string md5result = BitConverter.ToString(hash).Replace("-", "");

					log.Information($"hash {md5result}");

					return md5result;
				}
			}
			catch (Exception ex)
			{
				log.Error(ex.Message);
				return null;
			}
		}

		public void BackupManifest(string path)
		{
			var manifestPath = Path.Combine(_settingService.Settings.Item().BuildsPath, path, _manifestName);

			var filenameWithoutExtension = Path.GetFileNameWithoutExtension(manifestPath);
			// The timestamp runs day, month, year, then hours, minutes, seconds, which is the
			// exact format RestorePreviousManifest parses back.
			var backupFilename = $"{filenameWithoutExtension}_{DateTime.Now.ToString("ddMMyyyy_HHmmss")}.json";
			var backupFilenamePath = Path.Combine(_settingService.Settings.Item().BuildsPath, path, backupFilename);

			if (!IsWithinBuildsPath(_settingService.Settings.Item().BuildsPath, manifestPath))
			{
				log.Error($"Path '{manifestPath}' is outside of the builds directory.");
				return;
			}

			try
			{
				// This is a move, so Manifest.json is absent until a new one is written. A missing
				// manifest, or a second backup within the same second, throws and is only logged.
				File.Move(manifestPath, backupFilenamePath);
			}
			catch (Exception ex)
			{
				log.Error(ex.Message);
			}
		}

		public bool UploadManifest(ManifestInfo manifestInfo)
		{
			var path = manifestInfo.AppPath;
			var json = manifestInfo.ArtifactManifest;
			var manifestPath = Path.Combine(_settingService.Settings.Item().BuildsPath, path, _manifestName);
			log.Information($"Try to write new mannifest {manifestPath}");

			if (!IsWithinBuildsPath(_settingService.Settings.Item().BuildsPath, manifestPath))
			{
				log.Error($"Write new mannifest ERROR, path is outside of the builds directory {manifestPath}");
				return false;
			}

			try
			{
				File.WriteAllText(manifestPath, json);
				log.Information($"Write new mannifest DONE {manifestPath}");

				return true;
			}
			catch (Exception ex)
			{
				log.Error(ex.Message);
				log.Error(ex.ToString());
				log.Error($"Write new mannifest ERROR {manifestPath}");

				// Rolls back to the newest backup in the same folder.
				RestorePreviousManifest(manifestPath);
				return false;
			}

		}

		private static bool IsWithinBuildsPath(string buildsPath, string targetPath)
		{
			// An empty BuildsPath falls back to the current directory. The trailing separator
			// stops a sibling such as C:\Builds2 from passing as inside C:\Builds, and the prefix
			// test ignores case.
			var root = Path.GetFullPath(string.IsNullOrEmpty(buildsPath) ? "." : buildsPath);
			if (!root.EndsWith(Path.DirectorySeparatorChar))
				root += Path.DirectorySeparatorChar;
			var target = Path.GetFullPath(targetPath);
			return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		private bool RestorePreviousManifest(string manifestPath)
		{
			log.Information($"Try to restore manifest {manifestPath}");
			var manifestDirectory = Path.GetDirectoryName(manifestPath);
			var manifestNameWithoutExtension = Path.GetFileNameWithoutExtension(_manifestName);
			// Keeps files whose names start with "Manifest" but whose paths don't contain
			// "Manifest.json", which leaves only the backups.
			var backups = Directory.GetFiles(manifestDirectory).Where(p => Path.GetFileName(p).StartsWith(manifestNameWithoutExtension) && !p.Contains(_manifestName)).ToList();
			// Ordered by the time in the name (Manifest_ddMMyyyy_HHmmss.json), so the last backup is
			// the most recent.
			var backupsSorted = backups.OrderBy(f => DateTime.ParseExact(
				Path.GetFileNameWithoutExtension(f).Substring(manifestNameWithoutExtension.Length + 1),
				"ddMMyyyy_HHmmss", System.Globalization.CultureInfo.InvariantCulture));
			// The parsed time is used because ddMMyyyy text doesn't sort in time order. With no
			// backups this value is null, File.Move throws inside the try, and false is returned.
			var lastBackupPath = backupsSorted.LastOrDefault();

			try
			{
				// Passing true lets the backup replace any manifest already at the target.
				File.Move(lastBackupPath, manifestPath, true);
				File.Delete(lastBackupPath);
				log.Information($"Manifest restoring DONE {manifestPath}");
				return true;
			}
			catch (Exception ex)
			{
				log.Error(ex.Message);
				log.Error($"Manifest restoring ERROR {manifestPath}");
				return false;
			}
		}

		public bool CheckConfigPath(string path)
		{
			try
			{
				// Returns false both for a missing file and for any exception.
				return File.Exists(path);
			}
			catch
			{
				return false;
			}
		}

		public bool TryCreateFolder(string rootPath)
		{
			if (string.IsNullOrEmpty(rootPath))
				return false;

			try
			{
				// For "D:\Games" the root "D:\" becomes "D:". A relative path has an empty root,
				// and Directory.Exists("") is false, so nothing is created and false is returned.
				var drive = Path.GetPathRoot(rootPath)?.TrimEnd('\\');
				if (drive == null || !Directory.Exists(drive))
					return false;
				Directory.CreateDirectory(rootPath);
				return true;
			}
			catch (Exception ex)
			{
				log.Error($"Failed to create directory: {ex.Message}");
				return false;
			}
		}

		public void Dispose()
		{
		}
	}
}
