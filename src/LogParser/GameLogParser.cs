/*
 * Reads a server log and builds one record per client IP address from its connection lines, adding
 * the player IDs, roles and last connect and disconnect times found in the text. The passes run in
 * a fixed order over the same text. Connect lines create the records, while ID and clienttype
 * lines only enrich IPs already created. Disconnect lines only update existing records, and each
 * record's Disconnected flag then comes from comparing its two timestamps.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using HTTPProtocol.Models;


namespace Agent.Modules.LogParser {
	public class GameLogParser
	{
		private readonly ILogger log = Log.ForContext(typeof(GameLogParser));

		public static List<GameClientInfo> GetGameClientInfo(string filePath)
		{
			var result = new Dictionary<string, GameClientInfo>();

			Regex ipRegexConnect = new Regex(@"LogNet: AddClientConnection: Added client connection: \[UNetConnection\] RemoteAddr: (\d+\.\d+\.\d+\.\d+):\d+");
			Regex ipRegexDisconnect = new Regex(@"LogNet: UNetConnection::Cleanup: Closing open connection. \[UNetConnection\] RemoteAddr: (\d+\.\d+\.\d+\.\d+):\d+");
			Regex nicknameIdRegex = new Regex(@"\| IP (\d+\.\d+\.\d+\.\d+) \| Name [^|]+ \| ID ([^\s]+)");
			Regex timestampRegex = new Regex(@"\[(\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3})\]");

			string logContent;
			try
			{
				// FileShare.ReadWrite lets the file be read while another process still has it
				// open for writing.
				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader reader = new StreamReader(fs))
				{
					logContent = reader.ReadToEnd();
				}
			}
			catch (IOException ex)
			{
				Log.Error($"Error reading file: {ex.Message}");
				// An unreadable file gives an empty list instead of an exception, but only
				// IOException is caught here.
				return new List<GameClientInfo>();
			}

			var connectMatches = ipRegexConnect.Matches(logContent);
			foreach (Match match in connectMatches)
			{
				string ipAddress = match.Groups[1].Value;

				if (!result.ContainsKey(ipAddress))
				{
					result[ipAddress] = new GameClientInfo
					{
						IP = ipAddress,
						Roles = new(),
						IDs = new()
					};
				}

				// Matches come in text order, so for an IP that connected several times the last
				// connection's timestamp remains.
				result[ipAddress].LastConnectTimestamp = GetTimestamp(match.Index, logContent, timestampRegex);
			}

			var nicknameIdMatches = nicknameIdRegex.Matches(logContent);
			foreach (Match match in nicknameIdMatches)
			{
				string ipAddress = match.Groups[1].Value;
				string id = match.Groups[2].Value;

				// ID lines for IPs that have no connection line are dropped.
				if (result.ContainsKey(ipAddress))
				{
					if (!result[ipAddress].IDs.Contains(id))
					{
						result[ipAddress].IDs.Add(id);
					}
				}
			}

			foreach (var gameClientInfo in result.Values)
			{
				foreach (var id in gameClientInfo.IDs)
				{
					// By default the pattern does not cross a line break, so a role counts only
					// when clienttype= and the ID sit on the same line. Values that don't name a
					// Role, compared without case, are ignored.
					Regex clientTypeRegex = new Regex(@"clienttype=(\w+).*" + Regex.Escape(id));

					var clientTypeMatches = clientTypeRegex.Matches(logContent);
					foreach (Match match in clientTypeMatches)
					{
						if (Enum.TryParse(match.Groups[1].Value, true, out Role parsedRole))
						{
							if (!gameClientInfo.Roles.Contains(parsedRole))
							{
								gameClientInfo.Roles.Add(parsedRole);
							}
						}
					}
				}
			}

			var disconnectMatches = ipRegexDisconnect.Matches(logContent);
			foreach (Match match in disconnectMatches)
			{
				string ipAddress = match.Groups[1].Value;

				if (result.ContainsKey(ipAddress))
				{
					result[ipAddress].LastDisconnectTimestamp = GetTimestamp(match.Index, logContent, timestampRegex);
				}
			}

			foreach (var gameClientInfo in result.Values)
			{
				if (gameClientInfo.LastConnectTimestamp != null && gameClientInfo.LastDisconnectTimestamp != null)
				{
					// The timestamp format is fixed-width and runs from year down to milliseconds,
					// so comparing the strings matches comparing times. A disconnect later than
					// the last connect marks the client as gone.
					gameClientInfo.Disconnected = string.Compare(gameClientInfo.LastDisconnectTimestamp, gameClientInfo.LastConnectTimestamp) > 0;
				}
				else if (gameClientInfo.LastDisconnectTimestamp != null)
				{
					// A record that has a disconnect time but no connect time (no timestamp found
					// on its connect line) counts as disconnected.
					gameClientInfo.Disconnected = true;
				}
				else
				{
					gameClientInfo.Disconnected = false;
				}
			}

			return result.Values.ToList();
		}

		/// <summary>
		/// Walks back to the start of the match's line and reads the timestamp from there. If that
		/// line has no timestamp, a later one in the text may be matched instead.
		/// </summary>
		private static string GetTimestamp(int index, string logContent, Regex timestampRegex)
		{
			int start = index;
			while (start > 0)
			{
				start--;
				if (logContent[start] == '\n')
				{
					break;
				}
			}

			// Starting at the newline itself still works, because the pattern needs a leading '['.
			var match = timestampRegex.Match(logContent, start);
			return match.Success ? match.Groups[1].Value : null;
		}
	}
}
