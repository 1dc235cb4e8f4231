/*
 * Appends a record of a process action to a per-day YAML file under the local application data
 * folder. Each entry is the action text on one line, then the result serialized with camelCase
 * keys, then a blank line. After every write, any file in that folder created more than two months
 * earlier is deleted.
 */
using System;
using System.IO;
using Agent.Models;
using Serilog;
using Serilog.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Modules.Processes
{
    public class ProcessLogger
    {
        /// <summary>
        /// Although it is marked async void it contains no await, so it runs to completion
        /// synchronously.
        /// </summary>
        public static async void LogProcess(string action, StartProcessResult result)
        {
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talmetia", 
                "Location Control System", "Agent", "Processes");
            if (!Directory.Exists(logPath)) {
                Directory.CreateDirectory(logPath);
            }
            // Every call on the same local day appends to one file, because the writer below opens
            // it in append mode.
            String filename = DateTime.Now.ToString("yyyy.MM.dd");

            try
            {
                using StreamWriter sw = new StreamWriter(Path.Combine(logPath, filename + "_processes.yaml"), true);
                sw.WriteLine(action);
                ISerializer serializer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
                serializer.Serialize(sw, result);
                sw.WriteLine("");
                sw.Close();
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message);
            }

            CheckOlderLogs(logPath);
        }

        public static void CheckOlderLogs(string logpath)
        {
            String[] files = Directory.GetFiles(logpath);
            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);
                if (fi.CreationTime < DateTime.Now.AddMonths(-2))
                    fi.Delete();
            }
        }
    }
}
