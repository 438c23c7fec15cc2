/*
 * Entry point of the mod: loads the settings file, starts a session when a mode is set, and offers
 * a BoneMenu page to edit, save and apply the settings. A session is a LanTransport paired with a
 * new GameReplicator that receives its snapshots. Each frame OnUpdate pumps the transport, applies
 * the received state, and sends a captured snapshot at the set rate once the transport has a local
 * id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(LanLab.LanLabMod), "LANLab", "1.0.0", "LANLab")]

namespace LanLab;

public sealed class LanLabMod : MelonMod {
    private LanTransport? _transport;
    private GameReplicator? _replicator;
    private float _sendTimer;
    private LanConfig _config = new();
    /// <summary>
    /// The path is built from the process working directory.
    /// </summary>
    private readonly string _configPath = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "LANLab.cfg");

    public override void OnInitializeMelon() {
        try {
            _config = LanConfig.Load(_configPath);
            // Loaded settings are applied without rewriting the file; a validation error is logged
            // and leaves LAN off.
            if (_config.ParsedMode != NetworkMode.Off) Apply(_config, save: false);
        } catch (Exception e) {
            LoggerInstance.Error("Open BoneMenu > LANLab to update the connection settings. " + e.Message);
        }
    }

    public override void OnLateInitializeMelon() {
        // BoneMenu page: edit the settings, then validate, save and apply them.
        var page = Page.Root.CreatePage("LANLab", Color.cyan, 0, true);
        var mode = _config.ParsedMode;
        string address = _config.HostAddress;
        string portText = _config.Port.ToString();
        string name = _config.PlayerName;
        // Clamped so an out-of-range stored rate still gives a valid start value for the slider.
        int rate = Math.Clamp(_config.SendRate, 5, 60);
        // Menu edits only change these captured locals; nothing takes effect until Save and apply.
        page.CreateEnum("Mode", Color.white, mode, v => mode = (NetworkMode)v);
        page.CreateString("Host IPv4 address", Color.white, address, s => address = s.Trim());
        page.CreateString("UDP port", Color.white, portText, s => portText = s.Trim());
        page.CreateString("Player name", Color.white, name, s => name = s.Trim());
        page.CreateInt("Updates per second", Color.white, rate, 1, 5, 60, v => rate = v);
        page.CreateFunction("Save and apply", Color.green, () => {
            try {
                // Port is an int, so non-numeric text has to be caught here, before Validate runs.
                if (!int.TryParse(portText, out int port)) throw new ArgumentException("Enter a numeric UDP port.");
                Apply(new LanConfig { Mode = mode.ToString(), HostAddress = address, Port = port, PlayerName = name, SendRate = rate }, save: true);
                ShowStatus();
            } catch (Exception ex) {
                LoggerInstance.Warning(ex.Message);
                // Errors go to both the log and a dialog; Apply changes the running session only
                // after every step succeeds.
                Menu.DisplayDialog("Could not apply settings", ex.Message, null, () => { }, null);
            }
        });
        page.CreateFunction("Connection status", Color.white, ShowStatus);
    }

    private void ShowStatus() {
        string text = "LAN is off.";
        if (_transport != null && _config.ParsedMode == NetworkMode.Host) {
            text = $"Hosting on UDP port {_config.Port}.";
            try {
                var hosts = Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip));
                string ips = string.Join(", ", hosts);
                if (ips.Length > 0) text += "\nHost IPv4: " + ips;
            } catch (SocketException) {
                text += "\nUse your PC's LAN IPv4 address to join.";
            }
        } else if (_transport != null) {
            // A LocalId of 0 is shown as Joining; any other value is shown as Joined.
            string state = _transport.LocalId == 0 ? "Joining" : "Joined";
            text = $"{state} {_config.HostAddress}:{_config.Port}.";
        }
        Menu.DisplayDialog("LANLab", text, null, () => { }, null);
    }

    private void Apply(LanConfig next, bool save) {
        next.Validate();
        // A host needs a new transport only when the mode or port changes; a client also restarts
        // when the host address or player name changes.
        bool transportChanged = _transport == null || _config.ParsedMode != next.ParsedMode ||
            _config.Port != next.Port || (next.ParsedMode != NetworkMode.Host &&
                (_config.HostAddress != next.HostAddress || _config.PlayerName != next.PlayerName));
        LanTransport? replacement = null;
        try {
            if (transportChanged && next.ParsedMode != NetworkMode.Off) {
                // The new transport is built before the old one stops, so a constructor that
                // throws leaves the current session running.
                replacement = new LanTransport(next);
            }
            if (save) next.Save(_configPath);
            if (transportChanged) {
                StopSession();
                if (replacement != null) {
                    _replicator = new GameReplicator();
                    replacement.SnapshotReceived += _replicator.Receive;
                    _transport = replacement;
                    // Clearing the local after hand-off keeps finally from disposing the adopted
                    // transport; if Save throws, the unadopted one is disposed.
                    replacement = null;
                }
            }
            // The settings are switched only after every earlier step has succeeded.
            _config = next;
        } finally {
            replacement?.Dispose();
        }
    }

    public override void OnUpdate() {
        if (_transport == null || _replicator == null) return;
        try {
            _transport.Pump();
            _replicator.ApplyReceived();
            // Unscaled time keeps the send rate independent of the game's time scale.
            _sendTimer += Time.unscaledDeltaTime;
            float interval = 1f / _config.SendRate;
            if (_sendTimer >= interval && _transport.LocalId != 0) {
                // Keeping the remainder holds the average rate: at 30 per second the interval is
                // about 0.033 s, so a timer of 0.05 sends once and carries about 0.017 s forward;
                // at most one snapshot is sent per frame.
                _sendTimer %= interval;
                _transport.Send(_replicator.Capture(_transport.LocalId, _config.PlayerName));
            }
        } catch (Exception e) {
            LoggerInstance.Warning("LAN frame sync skipped: " + e.Message);
        }
    }

    /// <summary>
    /// Disposes the transport, removes every proxy and resets the send timer, so the next session
    /// starts empty.
    /// </summary>
    private void StopSession() {
        _transport?.Dispose();
        _transport = null;
        _replicator?.ClearProxies();
        _replicator = null;
        _sendTimer = 0;
    }

    public override void OnDeinitializeMelon() => StopSession();
}
