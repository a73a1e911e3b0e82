// Stand-in for the game's own classes: the player, its input, the level, pickups, outlines, the monsters, and
// the chat that shows system messages. Each does the plain work that the plug-in's patches and calls rely on.
using System.Runtime.CompilerServices;
using Opsive.UltimateCharacterController.Character;
using Attribute = Opsive.UltimateCharacterController.Traits.Attribute;
using Photon.Bolt;
using UnityEngine;
using VolumetricLights;

public sealed class PlayerState
{
    public string PlayerName;
    public float Poison;
}

public sealed class NolanBehaviour : MonoBehaviour
{
    public BoltEntity entity;
    public PlayerState state = new();
    public Attribute poisonAttribute, batteryAttribute;
    public UltimateCharacterLocomotion locomotion;
    public Outline outline;
    public DevourInput devourInput;
    public Light flashlightSpot;
    public VolumetricLightBeam volumetricLightBeam;
    public VolumetricLight volumetricLightComponent;
    public float initialFlashlightIntensity, initialFlashlightRange, fryFlashlightIntensity, fryFlashlightRange, fryBeamIntensityInside;
    public float flashlightBeamIntensityDefault, flashlightBeamIntensityHd, flashlightBeamIntensityCurrent, flashlightBeamRangeDefault;
    public float m_raycastDistance, m_focusRaycastDistance;
    public bool flashlightFlickerActive, hdBeam, crawling, beingKnockedOut;
    /// <summary>Whether the player holds the UV button.</summary>
    public bool holdingUV;

    public bool IsCrawling() => crawling;
    public bool IsBeingKnockedOut() => beingKnockedOut;
    public bool IsFrying() => holdingUV && flashlightSpot && flashlightSpot.enabled && batteryAttribute.Value > batteryAttribute.MinValue;
    public void ResetPoison() => poisonAttribute.Value = poisonAttribute.MinValue;
    public void SetIsFlashlightActive(bool active, bool sync) => flashlightSpot.enabled = active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => SetupFlashlightBeam();

    /// <summary>The beam starts from the default or the HD intensity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupFlashlightBeam() => flashlightBeamIntensityCurrent = hdBeam ? flashlightBeamIntensityHd : flashlightBeamIntensityDefault;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detached() { }

    /// <summary>Poison reaches the state, UV drains the battery, and the lights follow frying.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        state.Poison = poisonAttribute.Value;
        bool frying = IsFrying();
        if (frying) batteryAttribute.UpdateValue();
        if (flashlightFlickerActive) return;
        flashlightSpot.intensity = frying ? fryFlashlightIntensity : initialFlashlightIntensity;
        flashlightSpot.range = frying ? fryFlashlightRange : initialFlashlightRange;
        volumetricLightBeam.intensity = frying ? fryBeamIntensityInside : flashlightBeamIntensityCurrent;
        volumetricLightBeam.range = frying ? fryFlashlightRange : flashlightBeamRangeDefault;
    }
}

public sealed class DevourInput : MonoBehaviour
{
    public bool m_AllowInput = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableGameplayInput(bool enable) => m_AllowInput = enable;
}

public sealed class Survival : MonoBehaviour { }

public sealed class SurvivalInteractable : MonoBehaviour
{
    public bool startingCarry;
    public string prefabName;
}

public sealed class GoatBehaviour : MonoBehaviour { }

public sealed class Outline : MonoBehaviour
{
    public enum Mode { OutlineAll, OutlineVisible, OutlineHidden, OutlineAndSilhouette, SilhouetteOnly }
    public Mode OutlineMode { get; set; } = Mode.OutlineVisible;
    public Color OutlineColor { get; set; } = Color.white;
    public float OutlineWidth { get; set; } = 2f;
    public Material outlineFillMaterial;
    public bool IsSetup() => outlineFillMaterial;
    public void Setup() => outlineFillMaterial = new Material(("_MaxVisDistance", 30f));
}

/// <summary>A monster that walks forward while its controller runs.</summary>
public abstract class MonsterBehaviour : MonoBehaviour
{
    public BoltEntity entity;
    public UltimateCharacterLocomotion locomotion;
    public void Update() => transform.position += transform.forward * Time.deltaTime;
}

public sealed class SurvivalAzazelBehaviour : MonsterBehaviour { }
public sealed class SurvivalDemonBehaviour : MonsterBehaviour { }
public sealed class BoarBehaviour : MonsterBehaviour { }
public sealed class SpiderBehaviour : MonsterBehaviour { }
public sealed class GhostBehaviour : MonsterBehaviour { }
public sealed class CorpseBehaviour : MonsterBehaviour { }
public sealed class CrowBehaviour : MonsterBehaviour { }

namespace Horror
{
    public sealed class GameUI : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(SystemChatMessageEvent e) => Engine.Print($"[Chat] {e.StringKey} {e.Arguments}");
    }

    public sealed class Menu : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(SystemChatMessageEvent e) => Engine.Print($"[Menu chat] {e.StringKey} {e.Arguments}");
    }
}
