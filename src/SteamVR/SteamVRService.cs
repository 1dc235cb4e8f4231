/*
 * Has no members; Program only passes an instance of it to CommonProcessBehaviour.
 */
namespace Agent.Modules.SteamVR;

public class SteamVRService
{
}
