/*
 * Checks LanConfig's file handling and validation. A missing file is created with default values,
 * keys are matched in any case, unusable lines are skipped, and a second save replaces the first.
 * Validate's message names the bad field, and an unknown mode falls back to Off. Each test gets
 * its own temp folder because xUnit creates the class anew for every test.
 */
using LanLab;
using Xunit;

// Tests that share the stand-in scene or the working directory must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanLab.Tests;

public class SettingsTests {
    /// <summary>
    /// The UserData folder is not created here; the first test relies on Load creating it.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "UserData", "LANLab.cfg");

    [Fact]
    public void LoadOfAMissingFileWritesAndReturnsTheDefaults() {
        var config = LanConfig.Load(_path);

        // The defaults are mode Off, a loopback host, port 27077 and send rate 30.
        Assert.Equal((NetworkMode.Off, "127.0.0.1", 27077, 30), (config.ParsedMode, config.HostAddress, config.Port, config.SendRate));
        Assert.Contains("Port=27077", File.ReadAllLines(_path));
    }

    [Fact]
    public void LoadReadsKeysInAnyCaseAndSkipsWhatItCannotUse() {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, new[] {
            "# comment", "MODE=client", "", " hostaddress = 10.0.0.5 ", "no key here", "=7", "Port=notanumber", "playername=Zed", "SENDRATE=45"
        });

        var config = LanConfig.Load(_path);

        Assert.Equal((NetworkMode.Client, "10.0.0.5", 27077, "Zed", 45),
            (config.ParsedMode, config.HostAddress, config.Port, config.PlayerName, config.SendRate));
    }

    [Fact]
    public void SaveThenLoadGivesTheSameValues() {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        new LanConfig { Mode = "Host", HostAddress = "192.168.1.10", Port = 30000, PlayerName = "Ann", SendRate = 12 }.Save(_path);
        // The second save must replace the first rather than add to it, and the name with a space
        // must come back whole.
        new LanConfig { Mode = "Client", HostAddress = "10.1.2.3", Port = 40000, PlayerName = "Bo Ek", SendRate = 20 }.Save(_path);

        var config = LanConfig.Load(_path);

        Assert.Equal(("Client", "10.1.2.3", 40000, "Bo Ek", 20), (config.Mode, config.HostAddress, config.Port, config.PlayerName, config.SendRate));
    }

    [Theory]
    [InlineData(1023, 30, "192.168.1.10", "Ann", "port")]
    [InlineData(27077, 61, "192.168.1.10", "Ann", "send rate")]
    [InlineData(27077, 30, "192.168.1", "Ann", "IPv4")]
    [InlineData(27077, 30, "192..1.10", "Ann", "IPv4")]
    [InlineData(27077, 30, "192.168.1.0010", "Ann", "IPv4")]
    [InlineData(27077, 30, "192.168.01.10", "Ann", "IPv4")]
    [InlineData(27077, 30, "192.168.1.x", "Ann", "IPv4")]
    [InlineData(27077, 30, "192.168.1.256", "Ann", "IPv4")]
    [InlineData(27077, 30, "192.168.1.10", " ", "player name")]
    [InlineData(27077, 30, "192.168.1.10", "A\nB", "player name")]
    [InlineData(27077, 30, "192.168.1.10", "ééééééééééééééééééééééééééééééééééééééééé", "player name")]
    public void ValidateRejectsABadValue(int port, int rate, string address, string name, string named) {
        var config = new LanConfig { Port = port, SendRate = rate, HostAddress = address, PlayerName = name };

        Assert.Contains(named, Assert.Throws<ArgumentException>(config.Validate).Message);
    }

    [Fact]
    public void ValidateTakesAGoodSet() =>
        new LanConfig { Port = 1024, SendRate = 60, HostAddress = "10.0.0.255", PlayerName = new string('é', 40) }.Validate();

    [Theory]
    [InlineData("host", "Host")]
    [InlineData("7", "Off")]
    [InlineData("nonsense", "Off")]
    public void ParsedModeFallsBackToOff(string mode, string expected) =>
        Assert.Equal(expected, new LanConfig { Mode = mode }.ParsedMode.ToString());
}
