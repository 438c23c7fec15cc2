/*
 * Starts the mod the way the loader would, in a fresh temporary working directory and with console
 * output captured, then drives its menu page like a player. It checks that the config file is
 * written with Mode=Off, that a bad port is refused, that hosting starts and is saved, and that
 * status reports the LAN off after shutdown.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using Xunit;

namespace LanLab.Tests;

public class ModTests {
    [Fact]
    public void TheLoaderStartsTheModAndItsPageHostsASession() {
        string folder = Directory.CreateTempSubdirectory().FullName, previous = Directory.GetCurrentDirectory();
        var output = new StringWriter();
        var standardOutput = Console.Out;
        // The config is expected under UserData in the working directory, so switching to the temp
        // folder keeps this test from touching any real config.
        Directory.SetCurrentDirectory(folder);
        // Menu dialogs are printed to the console, so capturing Console.Out is how the test reads
        // what the mod told the player.
        Console.SetOut(output);
        try {
            var info = typeof(LanLabMod).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
            string file = Path.Combine(folder, "UserData", "LANLab.cfg");
            Assert.Contains("Mode=Off", File.ReadAllLines(file));

            var page = Page.Root.Pages["LANLab"];
            // Setting the text does not fail by itself; the complaint only appears once Save and
            // apply is pressed.
            page.Elements["UDP port"].Set("abc");
            page.Elements["Save and apply"].Press();
            Assert.Contains("Enter a numeric UDP port.", output.ToString());

            int port = TransportTests.FreePort();
            page.Elements["Mode"].Set("host");
            page.Elements["UDP port"].Set(port.ToString());
            page.Elements["Save and apply"].Press();
            page.Elements["Connection status"].Press();
            Assert.Contains($"Hosting on UDP port {port}.", output.ToString());
            Assert.Contains("Mode=Host", File.ReadAllLines(file));

            mod.OnDeinitializeMelon();
            page.Elements["Connection status"].Press();
            // EndsWith checks that the dialog pressed after shutdown is the very last output.
            Assert.EndsWith("LANLab: LAN is off." + Environment.NewLine, output.ToString());
        } finally {
            // Restored in finally so a failed assertion cannot leave later tests writing to this
            // writer or running in the temp folder.
            Console.SetOut(standardOutput);
            Directory.SetCurrentDirectory(previous);
        }
    }
}
