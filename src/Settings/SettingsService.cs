/*
 * Holds the agent's paths and port, and owns the settings component loaded from settings.json.
 * Setting ConfigRoot creates that folder and builds Settings. ConfigRoot must therefore be
 * assigned before anything reads Settings, including DevconRoot and the methods below. BuildsRoot
 * logs problems with its value rather than throwing.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Serilog;
using HTTPProtocol.Models.Settings;
using HTTPProtocol.Models.Config;

namespace Agent.Modules.Settings {
	public class SettingsService
	{
		private readonly ILogger log = Log.ForContext(typeof(ProcessRegistry));

		private string _configRoot;
		private string _buildsRoot;
		private bool _isUpdating;
		private int _programPort;
		private string _devconRoot;

        public SettingsService() {
        }

        private void InitConfig() {
            Settings = new ConfigComponent<AgentSettings>(ConfigRoot, "settings.json", "value");
            Settings.Init(new AgentSettings());
        }
        public string ConfigRoot {
            get { return _configRoot; }
            set
            {
                _configRoot = value;
                if (!Directory.Exists(_configRoot))
                    Directory.CreateDirectory(_configRoot);

                InitConfig();
            }
        }
        public string BuildsRoot
		{
			get { return _buildsRoot; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					log.Error("BuildsRoot value cannot be null or empty.");
					return;
				}

				// The value is stored before the drive check, so it is kept even when the drive is
				// missing or the folder can't be created.
				_buildsRoot = value;

				// Извлекаем букву диска
				var driveLetter = Path.GetPathRoot(_buildsRoot);

				// Проверяем, существует ли диск
				if (!DriveInfo.GetDrives().Any(d => d.Name.Equals(driveLetter, StringComparison.OrdinalIgnoreCase)))
				{
					// For "D:\Builds" the root is "D:\", which matches the form of DriveInfo.Name,
					// while a relative path has an empty root and always ends up here.
					log.Error($"The drive '{driveLetter}' does not exist.");
					return;
				}

				// Проверяем, существует ли директория
				if (!Directory.Exists(_buildsRoot))
				{
					try
					{
						Directory.CreateDirectory(_buildsRoot);
					}
					catch (Exception ex)
					{
						log.Error($"Failed to create directory '{_buildsRoot}'. Error: {ex.Message}");
					}
				}
			}
		}
		public string DevconRoot {
			get
            {
				// An empty or null DevconFolderPath falls back to a devcon folder beside the
				// application. Otherwise the separately assigned _devconRoot is returned, not the
				// settings value.
				if (Settings.Item().DevconFolderPath == String.Empty || Settings.Item().DevconFolderPath == null) return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devcon");
				else return _devconRoot;
			}
			set 
			{
				_devconRoot = value;
			}
		}
        public int ProgramPort
        {
            get { return _programPort; }
            set { 
				_programPort = value;
			}
        }
        internal ConfigComponent<AgentSettings> Settings { get; set; }

        internal void UpdateSettings(AgentSettings settings) {
            // A call that arrives while Settings.Update is still running returns without applying
            // its settings, and the finally clears the flag even if Update throws.
            if (_isUpdating) return;

            try {
                _isUpdating = true;
                Settings.Update(settings);
            }
            finally {
                _isUpdating = false;
            }
        }
		public bool SaveTalmetiaGlobalSettings(TalmetiaGlobalSettings talmetiaGlobalSettings)
		{
			var talmetiaGlobalSettingsPath = Settings.Item().TalmetiaGlobalSettingsPath;
            var talmetiaGlobalSettingsString = JsonConvert.SerializeObject(talmetiaGlobalSettings, Formatting.Indented);

			try
			{
				File.WriteAllText(talmetiaGlobalSettingsPath, talmetiaGlobalSettingsString);
				return true;
			}
			catch (IOException e)
			{
				// Only IOException becomes false here, so other failures such as
				// UnauthorizedAccessException propagate.
				log.Error("Save TalmetiaGlobalSettings Error " + e.Message);
				return false;
			}
		}
	}
}
