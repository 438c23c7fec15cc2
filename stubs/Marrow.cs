// Stand-in for Il2CppSLZ.Marrow, the game's own code, which can't be had here: a gun with the
// state that src/ reads. No shot is simulated.
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class Gun : MonoBehaviour {
    public bool isLoaded;
    public bool isFiring;
    /// <summary>Rounds left, as the game's magazine would hold them.</summary>
    public int ammo;

    public int AmmoCount() => ammo;
}
