using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HTTPProtocol.Models.Settings;

/// <summary>
/// Keeps every field it is given, so that they are all written back out.
/// </summary>
public class TalmetiaGlobalSettings
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
}
