// Stand-in for the host game's own types (global namespace): the player's avatar, controller,
// grabber and its beam, the local camera, input, aim, item name UI and the game director. The
// host (the example, a test) sets their state; they keep what the mod shows.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerLocalCamera localCamera;
    public PhysGrabber physGrabber;
    // Read by name by the mod.
    bool deadSet;
    bool isDisabled;
    void Awake()
    {
        if (instance == null) instance = this;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    // Read by name by the mod.
    float InputDisableTimer;
    void Awake() => instance = this;
}

/// <summary>The local camera; its override transform is where the view is taken from.</summary>
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPointOrigin;
    public LineRenderer lineRenderer;
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public float grabRange = 4f;
    public bool grabbed;
    public PhysGrabBeam physGrabBeamComponent;
    /// <summary>Time until which the game's own grabbing is disabled.</summary>
    public float grabDisabledUntil;
    void Awake() => instance = this;
    public void OverrideGrabDisable(float time) => grabDisabledUntil = Time.time + time;
}

public enum InputKey { Grab }

/// <summary>The player's keys and the toggle setting, set by the host before a frame.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public bool toggleGrab;
    readonly Dictionary<InputKey, int> heldSince = new Dictionary<InputKey, int>();
    void Awake() => instance = this;

    /// <summary>Presses or lets go of a key from the next frame on.</summary>
    public void SetKey(InputKey key, bool down)
    {
        if (!down) heldSince.Remove(key);
        else if (!heldSince.ContainsKey(key)) heldSince[key] = Time.frameCount + 1;
    }

    public bool InputToggleGet(InputKey key) => toggleGrab;
    internal bool Held(InputKey key) => heldSince.ContainsKey(key);
    internal bool Down(InputKey key) => heldSince.TryGetValue(key, out int frame) && frame == Time.frameCount;
}

public static class SemiFunc
{
    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.Down(key);
    public static bool InputHold(InputKey key) => InputManager.instance != null && InputManager.instance.Held(key);
    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "StaticGrabObject");
}

public class Aim : MonoBehaviour
{
    public enum State { Default, Grabbable, Grab }
    public static Aim instance;
    public State state;
    void Awake() => instance = this;
    public void SetState(State state) => this.state = state;
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string shownText;
    void Awake() => instance = this;
    public void ItemInfoText(object item, string text, bool enemy) => shownText = text;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}
