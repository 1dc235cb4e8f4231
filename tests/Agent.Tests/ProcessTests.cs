/*
 * Exercises process start, stop, restart and game-client log parsing through one
 * CommonProcessBehaviour built over a fresh ProcessRegistry for each test, because xUnit creates a
 * new instance of the class for every test method. The processes are copies of /bin/sleep or small
 * shell scripts that Scratch writes into a new temporary folder, and a process counts as alive
 * while its /proc entry exists. The same registry is handed to both the behaviour and its
 * ProcessesService, so the tests read back through it what Start, Stop and Restart recorded.
 */
using System.IO;
using System.Linq;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models;
using Xunit;

namespace Agent.Tests;

public class ProcessTests
{
    private readonly ProcessRegistry _registry = new ProcessRegistry();
    private readonly CommonProcessBehaviour _behaviour;
    private readonly string _folder = Scratch.Folder();

    public ProcessTests()
    {
        // The behaviour gets the registry instance that the tests inspect, plus a settings service
        // on a config folder of its own.
        _behaviour = new CommonProcessBehaviour(_registry, Scratch.Settings(), new SteamVRService(),
            new SteamVRProcessInfo(), new ProcessesService(_registry));
    }

    [Fact]
    public void StartedProcessIsRegisteredAndMarkedStoppedWhenItExits()
    {
        // Args "2" makes the sleeper exit after two seconds, well inside the ten-second default of
        // Eventually, so the exit can be observed.
        var pd = new ProcessDescriptor { Name = "Arena", Path = Scratch.Sleeper(_folder, "Arena"), Args = "2" };

        var result = _behaviour.Start(pd);

        Assert.Equal(StartProcessError.OK, result.Error);
        var registered = _registry.ByName("Arena");
        Assert.True(registered.IsRun);
        Assert.False(Scratch.IsGone(registered.PID));
        // This is polled rather than asserted at once, because IsRun is only expected to turn
        // false after the process has exited and the exit has been noticed.
        Assert.True(Scratch.Eventually(() => !_registry.ByName("Arena").IsRun));
    }

    [Fact]
    public void StopKillsTheProcessAndTheChildItStarted()
    {
        // The script starts a sleep in the background, writes that child's PID to its own path
        // plus ".child" and then waits. This lets the test check that Stop also ends a process
        // that the behaviour did not start directly.
        var path = Scratch.Script(_folder, "Brawl", "sleep 30 &\necho $! > \"$0.child\"\nwait");
        var pd = _behaviour.Start(new ProcessDescriptor { Name = "Brawl", Path = path }).ProcessDescriptor;
        // The file can exist before the PID has been written into it, so the test waits for both
        // existence and non-empty content before parsing.
        Assert.True(Scratch.Eventually(() => File.Exists(path + ".child") && File.ReadAllText(path + ".child").Trim() != ""));
        var child = int.Parse(File.ReadAllText(path + ".child"));

        var result = _behaviour.Stop(pd);

        Assert.Equal(StartProcessError.OK, result.Error);
        Assert.False(result.ProcessDescriptor.IsRun);
        // Stop must remove the descriptor from the registry, not only mark it as stopped.
        Assert.Empty(_registry.Processes);
        Assert.True(Scratch.Eventually(() => Scratch.IsGone(pd.PID) && Scratch.IsGone(child)));
    }

    [Fact]
    public void RestartStartsTheProcessAgain()
    {
        // Thirty seconds keeps the first instance alive, so a different PID can only come from a
        // fresh start.
        var pd = _behaviour.Start(new ProcessDescriptor { Name = "Duel", Path = Scratch.Sleeper(_folder, "Duel"), Args = "30" }).ProcessDescriptor;
        var firstPid = pd.PID;

        var result = _behaviour.Restart(pd);

        Assert.NotEqual(firstPid, result.ProcessDescriptor.PID);
        Assert.True(result.ProcessDescriptor.IsRun);
        Assert.True(Scratch.Eventually(() => Scratch.IsGone(firstPid)));
        // Stops the restarted sleeper so it does not outlive the test.
        _behaviour.Stop(result.ProcessDescriptor);
    }

    [Fact]
    public void GameClientsAreReadFromTheLatestServerLog()
    {
        // Builds the layout that the log lookup walks: the executable passed below sits under
        // Binaries/Win64 of this game folder, and the log is written under Saved/Logs of the same
        // folder.
        var game = Path.Combine(_folder, "Builds", "Arena", "Arena");
        Directory.CreateDirectory(Path.Combine(game, "Saved", "Logs"));
        // Two connections are added, and each is followed by a login line that gives its role and
        // ID. Only the second connection is closed, so one client should come back connected and
        // the other disconnected, with both of its timestamps.
        File.WriteAllLines(Path.Combine(game, "Saved", "Logs", "Arena.log"), new[]
        {
            "[2026.12.13-10.15.30:123][ 42]LogNet: AddClientConnection: Added client connection: [UNetConnection] RemoteAddr: 10.0.0.5:7777, Name: IpConnection_1",
            "[2026.12.13-10.15.31:000][ 43]LogGame: Login clienttype=Player | IP 10.0.0.5 | Name Anna | ID A-1",
            "[2026.12.13-10.15.40:456][ 50]LogNet: AddClientConnection: Added client connection: [UNetConnection] RemoteAddr: 10.0.0.6:7777, Name: IpConnection_2",
            "[2026.12.13-10.15.41:000][ 51]LogGame: Login clienttype=Spectator | IP 10.0.0.6 | Name Boris | ID B-2",
            "[2026.12.13-10.20.00:789][ 99]LogNet: UNetConnection::Cleanup: Closing open connection. [UNetConnection] RemoteAddr: 10.0.0.6:7777, Name: IpConnection_2"
        });

        var result = _behaviour.GetGameClientInfos(Path.Combine(game, "Binaries", "Win64", "ArenaServer.exe"), "1.0");

        Assert.True(result.Success);
        var anna = result.Result.Single(c => c.IP == "10.0.0.5");
        // The connect timestamp is the bracketed prefix of the AddClientConnection line, not the
        // prefix of the later login line.
        Assert.Equal("2026.12.13-10.15.30:123", anna.LastConnectTimestamp);
        Assert.Equal(new[] { Role.Player }, anna.Roles);
        Assert.Equal(new[] { "A-1" }, anna.IDs);
        Assert.False(anna.Disconnected);
        var boris = result.Result.Single(c => c.IP == "10.0.0.6");
        Assert.Equal("2026.12.13-10.15.40:456", boris.LastConnectTimestamp);
        Assert.Equal("2026.12.13-10.20.00:789", boris.LastDisconnectTimestamp);
        Assert.Equal(new[] { Role.Spectator }, boris.Roles);
        Assert.True(boris.Disconnected);
    }
}
