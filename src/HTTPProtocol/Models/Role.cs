namespace HTTPProtocol.Models;

/// <summary>
/// The clienttype= values of a game server's log.
/// </summary>
public enum Role
{
    Player,
    Spectator,
    Operator
}
