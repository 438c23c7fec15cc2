/*
 * Holds the LAN settings, loads and saves them as a key=value text file, and checks them before
 * use. Load does not validate, so callers run Validate before relying on the values. ParsedMode
 * turns the free-text Mode into a NetworkMode.
 */
using System;
using System.IO;
using System.Linq;

namespace LanLab;

/// <summary>LAN connection settings, stored as key=value lines.</summary>
internal sealed class LanConfig {
    /// <summary>
    /// Kept as text, so an unrecognised value in the file is saved back as it is, while ParsedMode
    /// reads it as Off.
    /// </summary>
    public string Mode { get; set; } = nameof(NetworkMode.Off);
    public string HostAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 27077;
    public string PlayerName { get; set; } = Environment.UserName;
    public int SendRate { get; set; } = 30;

    public static LanConfig Load(string path) {
        // A missing file is created and filled with the defaults.
        if (!File.Exists(path)) {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var created = new LanConfig();
            created.Save(path);
            return created;
        }

        var config = new LanConfig();
        try {
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim();
                // Blank lines and lines starting with # are skipped; a separator index below 1
                // skips lines with no = or with an empty key.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var separator = line.IndexOf('=');
                if (separator < 1) continue;

                var key = line[..separator].Trim();
                var value = line[(separator + 1)..].Trim();
                // Keys ignore case and unknown keys are skipped; a non-numeric Port or SendRate
                // keeps its default, and a repeated key takes its last value.
                if (key.Equals("Mode", StringComparison.OrdinalIgnoreCase)) config.Mode = value;
                else if (key.Equals("HostAddress", StringComparison.OrdinalIgnoreCase)) config.HostAddress = value;
                else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var port)) config.Port = port;
                else if (key.Equals("PlayerName", StringComparison.OrdinalIgnoreCase)) config.PlayerName = value;
                else if (key.Equals("SendRate", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var rate)) config.SendRate = rate;
            }
        } catch {
            // A damaged settings file must not prevent the game from loading.
        }
        // After a read error, values parsed before it are kept and the rest stay at their
        // defaults.
        return config;
    }

    public void Save(string path) {
        // Writes to a side file and then swaps it in, so a failed write leaves the old settings
        // file intact; finally removes any side file left behind.
        var temporary = path + ".tmp";
        try {
            File.WriteAllLines(temporary,
                new[] {
                    "# LANLab LAN connection settings",
                    "Mode=" + Mode,
                    "HostAddress=" + HostAddress,
                    $"Port={Port}",
                    "PlayerName=" + PlayerName,
                    $"SendRate={SendRate}"
                });
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Validate() {
        if (Port < 1024 || Port > 65535) throw new ArgumentException("Enter a port from 1024 to 65535.");
        if (SendRate < 5 || SendRate > 60) throw new ArgumentException("Choose a send rate from 5 to 60.");

        var parts = HostAddress.Split('.');
        bool validIPv4 = parts.Length == 4 && !parts.Any(s =>
            s.Length == 0 || s.Length > 3 || (s.Length > 1 && s[0] == '0') || s.Any(c => c < '0' || c > '9') ||
            !byte.TryParse(s, out _));
        if (!validIPv4) throw new ArgumentException("Enter the host IPv4 address, for example 192.168.1.10.");

        // The 80-byte limit counts UTF-8 bytes, so 40 two-byte characters already reach it.
        if (string.IsNullOrWhiteSpace(PlayerName) || PlayerName.Any(char.IsControl) ||
            System.Text.Encoding.UTF8.GetByteCount(PlayerName) > 80)
            throw new ArgumentException("Enter a single-line player name of up to 80 UTF-8 bytes.");
    }

    /// <summary>
    /// Enum.TryParse ignores case and also accepts numbers, so "5" parses but fails IsDefined and
    /// gives Off.
    /// </summary>
    public NetworkMode ParsedMode =>
        Enum.TryParse(Mode, true, out NetworkMode result) && Enum.IsDefined(typeof(NetworkMode), result)
            ? result
            : NetworkMode.Off;
}

/// <summary>Off comes first, so an unset mode is Off.</summary>
internal enum NetworkMode { Off, Host, Client }
