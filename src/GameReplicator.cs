/*
 * Builds outgoing world snapshots from the local player rig and scene rigidbodies, and turns
 * snapshots received from peers into scene changes. Receive only stores the newest snapshot per
 * sender in a concurrent map. ApplyReceived runs on the game loop and replays every fresh snapshot
 * each frame: it moves matching local bodies and places primitive proxies for remote players and
 * for bodies with no local match. Capture rescans the scene from time to time, then reports the
 * player pose and a rotating batch of at most four bodies. Bodies are matched across machines by
 * an id hashed from their hierarchy path, so both sides need the same scene layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace LanLab;

/// <summary>What a replicated body is; sent as EntityState.Kind.</summary>
internal enum EntityKind : byte { Prop, Weapon, Npc }

/// <summary>
/// Captures the local rig and nearby rigidbodies, and applies received state to matching local bodies;
/// remote players and unmatched bodies are shown with passive proxies.
/// </summary>
internal sealed class GameReplicator {
    /// <summary>
    /// Newest snapshot per sender, with its arrival time; ApplyReceived drops entries older than 3
    /// seconds.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (WorldSnapshot State, DateTime SeenUtc)> _received = new();
    /// <summary>
    /// Proxy objects keyed by player part id or entity id; an entry may hold an object Unity has
    /// already destroyed, and lookups treat that as missing.
    /// </summary>
    private readonly Dictionary<uint, GameObject> _proxies = new();
    /// <summary>
    /// Local bodies keyed by StableId; the whole map is rebuilt on each scan.
    /// </summary>
    private readonly Dictionary<uint, Rigidbody> _localBodies = new();
    /// <summary>
    /// Entity id mapped to the sender that last reported it, so a timed-out peer's entity proxies
    /// can be found and removed.
    /// </summary>
    private readonly Dictionary<uint, uint> _entityOwners = new();
    private Transform? _rig;
    private Transform? _head;
    private Transform? _leftHand;
    private Transform? _rightHand;
    /// <summary>
    /// Counts Capture calls since the last scene scan.
    /// </summary>
    private int _scanFrames;
    /// <summary>
    /// Start index of the next batch of four bodies; Capture wraps it with modulo.
    /// </summary>
    private int _entityCursor;
    private long _tick;

    /// <summary>
    /// A later snapshot from the same sender replaces the earlier one, so only the newest state is
    /// ever applied.
    /// </summary>
    public void Receive(WorldSnapshot state) => _received[state.SenderId] = (state, DateTime.UtcNow);

    public WorldSnapshot Capture(uint playerId, string playerName) {
        // Scene searches are costly, so a scan runs on every 15th call, or on every call while no
        // rig has been found.
        if (++_scanFrames >= 15 || _rig == null) {
            _scanFrames = 0;
            RefreshRigAndBodies();
        }
        // The head falls back to the main camera and then to the rig root; if all are missing, the
        // pose fields below become zero vectors and identity rotations.
        var headT = _head != null ? _head : (Camera.main != null ? Camera.main.transform : _rig);
        var player = new PlayerState(
            playerId,
            playerName,
            ToNumerics(_rig != null ? _rig.position : (headT != null ? headT.position : Vector3.zero)),
            ToNumerics(_rig != null ? _rig.rotation : Quaternion.identity),
            ToNumerics(headT != null ? headT.position : Vector3.zero),
            ToNumerics(headT != null ? headT.rotation : Quaternion.identity),
            ToNumerics(_leftHand != null ? _leftHand.position : Vector3.zero),
            ToNumerics(_leftHand != null ? _leftHand.rotation : Quaternion.identity),
            ToNumerics(_rightHand != null ? _rightHand.position : Vector3.zero),
            ToNumerics(_rightHand != null ? _rightHand.rotation : Quaternion.identity));

        var entities = new List<EntityState>(capacity: 4);
        var candidates = _localBodies.ToArray();
        // Keeps the cursor in range after a rescan shrinks the list; the check for an empty list
        // avoids a modulo by zero.
        if (candidates.Length != 0) _entityCursor %= candidates.Length;
        int take = Math.Min(candidates.Length, 4);
        // Round robin: with 10 bodies and cursor 8, this sends indices 8, 9, 0 and 1, and the
        // cursor becomes 12, which the next call reduces to 2. Inactive or destroyed bodies still
        // use up a slot.
        for (int i = 0; i < take; i++) {
            var pair = candidates[(_entityCursor + i) % candidates.Length];
            try {
                var rb = pair.Value;
                if (rb == null || !rb.gameObject.activeInHierarchy) continue;
                string name = rb.gameObject.name;
                bool isWeapon = LooksLikeWeapon(name);
                bool isNpc = LooksLikeNpc(rb.transform);
                // NPC detection takes priority over the weapon name match, so an animated gun is
                // sent as Npc.
                byte kind = isNpc ? (byte)EntityKind.Npc : isWeapon ? (byte)EntityKind.Weapon : (byte)EntityKind.Prop;
                var animator = isNpc ? rb.GetComponentInChildren<Animator>() : null;
                // For NPCs, the current animator state hash of layer 0, written as eight hex
                // digits.
                string diagnostics = animator != null
                    ? "anim=" + animator.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString("X8")
                    : string.Empty;
                // Weapon details replace any animator text; a weapon counts as held when it sits
                // under a hand transform that was found.
                if (isWeapon) {
                    string heldBy = IsUnder(rb.transform, _leftHand) ? "left" : IsUnder(rb.transform, _rightHand) ? "right" : "none";
                    var gun = rb.GetComponentInChildren<Gun>();
                    diagnostics = gun != null
                        ? $"held={heldBy};ammo={gun.AmmoCount()};loaded={gun.isLoaded};firing={gun.isFiring}"
                        : "held=" + heldBy;
                }
                // Bit 0 marks a kinematic body and bit 1 marks a weapon.
                byte flags = (byte)((rb.isKinematic ? 1 : 0) | (isWeapon ? 2 : 0));
                entities.Add(new(pair.Key, kind, name, ToNumerics(rb.position), ToNumerics(rb.rotation),
                    ToNumerics(rb.velocity), ToNumerics(rb.angularVelocity), flags, diagnostics));
            } catch { /* skip a body destroyed between candidate scans */ }
        }
        // The cursor advances by the full batch size, including bodies that were skipped.
        _entityCursor += take;
        return new WorldSnapshot(playerId, Interlocked.Increment(ref _tick), player, entities.ToArray());
    }

    public void ApplyReceived() {
        // Loops over a copy because entries are removed inside the loop while Receive may add new
        // ones.
        foreach (var item in _received.ToArray()) {
            // A sender that has been silent for more than 3 seconds is treated as gone, and all of
            // its proxies are removed.
            if ((DateTime.UtcNow - item.Value.SeenUtc).TotalSeconds > 3) {
                _received.TryRemove(item.Key, out _);
                RemovePeerProxies(item.Key);
                continue;
            }

            // A fresh snapshot is applied again on every frame until a newer one arrives, so the
            // smoothing in ApplyEntity keeps closing in on the last received state.
            var state = item.Value.State;
            ApplyPlayer(state.Player);
            foreach (var entity in state.Entities) {
                // Whichever sender reported an entity last owns it for cleanup.
                _entityOwners[entity.Id] = state.SenderId;
                ApplyEntity(entity);
            }
        }
    }

    private void RemovePeerProxies(uint peerId) {
        // Root, head and hand proxies of this peer.
        DestroyProxy(peerId);
        // These are the same bit flips ApplyPlayer uses for the head and hand ids.
        DestroyProxy(peerId ^ 0x40000000u);
        DestroyProxy(peerId ^ 0x20000000u);
        DestroyProxy(peerId ^ 0x10000000u);
        // Keys are copied first because the loop removes entries from the map.
        foreach (uint id in _entityOwners.Where(x => x.Value == peerId).Select(x => x.Key).ToArray()) {
            _entityOwners.Remove(id);
            DestroyProxy(id);
        }
    }

    public void ClearProxies() {
        // Keys are copied because DestroyProxy removes entries as it goes.
        foreach (uint id in _proxies.Keys.ToArray()) DestroyProxy(id);
    }

    private void DestroyProxy(uint id) {
        // The entry is removed even when Unity has already destroyed the object.
        if (_proxies.TryGetValue(id, out var proxy)) {
            if (proxy != null) UnityEngine.Object.Destroy(proxy);
            _proxies.Remove(id);
        }
    }

    private void RefreshRigAndBodies() {
        try {
            // The first transform whose name contains either marker, ignoring case, becomes the
            // rig; it stays fixed until Unity reports it destroyed.
            if (_rig == null) {
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>()) {
                    string n = t.name;
                    if (n.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("PlayerRig", StringComparison.OrdinalIgnoreCase) >= 0) {
                        _rig = t; break;
                    }
                }
            }
            if (_rig != null) {
                // Unity's null check, unlike ??=, also sees parts destroyed by a level reload.
                if (_head == null) _head = FindDescendant(_rig, new[] { "head", "hmd" });
                if (_leftHand == null) _leftHand = FindDescendant(_rig, new[] { "lefthand", "hand_l", "handl" });
                if (_rightHand == null) _rightHand = FindDescendant(_rig, new[] { "righthand", "hand_r", "handr" });
            }

            // The map is rebuilt from scratch on each scan, so destroyed bodies drop out; if the
            // scan throws partway, the map holds only the bodies found so far.
            _localBodies.Clear();
            foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>()) {
                // Bodies under the local rig are skipped so the player's own parts are not sent as
                // props; with no rig, IsUnder returns false and nothing is skipped.
                if (rb == null || !rb.gameObject.activeInHierarchy || IsUnder(rb.transform, _rig)) continue;
                uint id = StableId(rb.transform);
                // When two bodies hash to the same id, the first one found is kept.
                if (id != 0 && !_localBodies.ContainsKey(id)) _localBodies[id] = rb;
            }
        } catch {
            // Native lookup failures must not break the game loop.
        }
    }

    private static Transform? FindDescendant(Transform root, string[] needles) {
        try {
            // The search includes inactive children and the root itself, and the first match in
            // that order wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) {
                // Names are normalised before matching, for example "Hand-L" becomes "handl" and
                // "Left Hand" becomes "lefthand".
                string n = t.name.Replace(" ", "").Replace("-", "").ToLowerInvariant();
                if (needles.Any(n.Contains)) return t;
            }
        } catch {
            // Optional marker cache only.
        }
        return null;
    }

    private void ApplyPlayer(PlayerState state) {
        // Head and hand ids are made by flipping one high bit of the player id, which gives each
        // part its own proxy slot.
        uint rootId = state.Id;
        uint headId = state.Id ^ 0x40000000u;
        uint leftId = state.Id ^ 0x20000000u;
        uint rightId = state.Id ^ 0x10000000u;

        // A missing or destroyed root proxy is recreated as a larger capsule.
        if (!_proxies.TryGetValue(rootId, out var rootProxy) || rootProxy == null) {
            rootProxy = CreateProxy(PrimitiveType.Capsule, "LANLab Remote Player " + state.Name, new Vector3(0.42f, 0.9f, 0.32f), new Color(0.2f, 0.72f, 1f));
            _proxies[rootId] = rootProxy;
        }
        rootProxy.transform.SetPositionAndRotation(ToUnity(state.Position), ToUnity(state.Rotation));

        var head = GetProxy(headId, PrimitiveType.Sphere, "LANLab " + state.Name + " head", new Vector3(0.18f, 0.18f, 0.18f));
        head.transform.SetPositionAndRotation(ToUnity(state.HeadPosition), ToUnity(state.HeadRotation));
        var left = GetProxy(leftId, PrimitiveType.Sphere, "LANLab " + state.Name + " left hand", new Vector3(0.1f, 0.1f, 0.1f));
        left.transform.SetPositionAndRotation(ToUnity(state.LeftHandPosition), ToUnity(state.LeftHandRotation));
        var right = GetProxy(rightId, PrimitiveType.Sphere, "LANLab " + state.Name + " right hand", new Vector3(0.1f, 0.1f, 0.1f));
        right.transform.SetPositionAndRotation(ToUnity(state.RightHandPosition), ToUnity(state.RightHandRotation));
    }

    private void ApplyEntity(EntityState state) {
        // Move the matching local body directly. Proxies remain the fallback for bodies we did not match.
        if (_localBodies.TryGetValue(state.Id, out var local) && local != null) {
            try {
                // Each frame moves the body 55% of the remaining gap: a 1 m gap shrinks to 0.45 m
                // and then to about 0.2 m as the same snapshot is applied again.
                local.position = Vector3.Lerp(local.position, ToUnity(state.Position), 0.55f);
                local.rotation = Quaternion.Slerp(local.rotation, ToUnity(state.Rotation), 0.55f);
                // Velocity is copied only to dynamic bodies; kinematic bodies are moved by
                // position alone.
                if (!local.isKinematic) local.velocity = ToUnity(state.Velocity);
            } catch { /* local body may have been destroyed */ }
            return;
        }

        // An entity with no local match gets a proxy: an orange capsule for an NPC, a yellow box
        // for anything else.
        if (!_proxies.TryGetValue(state.Id, out var proxy) || proxy == null) {
            var primitive = state.Kind == (byte)EntityKind.Npc ? PrimitiveType.Capsule : PrimitiveType.Cube;
            var scale = state.Kind == (byte)EntityKind.Npc ? new Vector3(0.45f, 0.9f, 0.35f) : new Vector3(0.2f, 0.12f, 0.35f);
            proxy = CreateProxy(primitive, "LANLab Replica " + state.Name, scale, state.Kind == (byte)EntityKind.Npc ? new Color(1f, 0.55f, 0.2f) : new Color(0.9f, 0.8f, 0.25f));
            _proxies[state.Id] = proxy;
        }
        proxy.transform.SetPositionAndRotation(ToUnity(state.Position), ToUnity(state.Rotation));
    }

    private GameObject GetProxy(uint id, PrimitiveType primitive, string name, Vector3 scale) {
        // Used for the head and hands, which always get the player blue tint.
        if (_proxies.TryGetValue(id, out var proxy) && proxy != null) return proxy;
        proxy = CreateProxy(primitive, name, scale, new Color(0.2f, 0.72f, 1f));
        _proxies[id] = proxy;
        return proxy;
    }

    private static GameObject CreateProxy(PrimitiveType primitive, string name, Vector3 scale, Color tint) {
        var go = GameObject.CreatePrimitive(primitive);
        go.name = name;
        go.transform.localScale = scale;
        var collider = go.GetComponent<Collider>();
        // The collider is removed so proxies do not collide with local physics objects.
        if (collider != null) UnityEngine.Object.Destroy(collider);
        var renderer = go.GetComponent<Renderer>();
        // Reading the material gives the proxy its own material instance, so the tint does not
        // change other objects.
        if (renderer != null) renderer.material.color = tint;
        return go;
    }

    private static bool LooksLikeWeapon(string name) =>
        name.Contains("gun", StringComparison.OrdinalIgnoreCase) || name.Contains("pistol", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("rifle", StringComparison.OrdinalIgnoreCase) || name.Contains("shotgun", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("weapon", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeNpc(Transform transform) {
        try {
            // Any Animator on the body or its children counts as an NPC before the names are
            // checked; a lookup error means not an NPC.
            if (transform.GetComponentInChildren<Animator>() != null) return true;
            string name = transform.name;
            return name.Contains("nullbody", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("crablet", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("ford", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("npc", StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }

    private static uint StableId(Transform transform) {
        var list = new Stack<string>();
        // Builds a path from the top down, each segment a name plus sibling index, over at most
        // the 32 nearest levels; the same hierarchy gives the same key on each machine, and
        // reordering siblings changes it.
        for (var t = transform; t != null && list.Count < 32; t = t.parent) list.Push(t.name + "[" + t.GetSiblingIndex() + "]");
        string key = string.Join("/", list);
        // A 32-bit FNV-1a hash over the key's UTF-16 characters, wrapping on overflow.
        uint hash = 2166136261;
        foreach (char c in key) unchecked {
            hash = (hash ^ c) * 16777619;
        }
        // Zero is never returned; a zero hash becomes 1.
        return hash == 0 ? 1u : hash;
    }

    private static bool IsUnder(Transform node, Transform? root) {
        // Checks the node itself and then each parent upward; returns false when root is null.
        for (; node != null; node = node.parent) if (node == root) return true;
        return false;
    }

    /// <summary>
    /// Component-wise copies between Unity and System.Numerics types, with no axis or handedness
    /// change.
    /// </summary>
    private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);
    private static System.Numerics.Quaternion ToNumerics(Quaternion q) => new(q.x, q.y, q.z, q.w);
    private static Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    private static Quaternion ToUnity(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}
