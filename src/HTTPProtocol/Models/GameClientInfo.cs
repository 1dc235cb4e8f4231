/*
 * A game client as GetGameClientInfos lists it: address, roles, ids, connect and disconnect times
 * kept as strings, and whether it left.
 */
using System.Collections.Generic;

namespace HTTPProtocol.Models;

public class GameClientInfo
{
    public string IP { get; set; }
    public List<Role> Roles { get; set; }
    public List<string> IDs { get; set; }
    public string LastConnectTimestamp { get; set; }
    public string LastDisconnectTimestamp { get; set; }
    public bool Disconnected { get; set; }
}
