/*
 * Stand-in for the game's own types that the plug-in calls (global namespace, as in the game) and
 * for its level: a plain replacement, not the game. FlashlightController.Update puts its own cone
 * and range back on the spotlight every frame and stows the light while its player crouches.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isCrouching;
    public bool isSpectating;

    private void Awake() { instance = this; }
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    private void Awake() { instance = this; }
}

public static class SemiFunc
{
    /// <summary>
    /// True while the local player spectates.
    /// </summary>
    public static bool IsSpectating() => PlayerAvatar.instance && PlayerAvatar.instance.isSpectating;
}

public sealed class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public Light spotlight;
    public bool mirrorClient;
    public PlayerAvatar PlayerAvatar;
    public float spotAngle = 50f;
    public float range = 10f;

    private void Awake() { Instance = this; }

    private void Update()
    {
        spotlight.spotAngle = spotAngle;
        spotlight.range = range;
        if (!PlayerAvatar.isCrouching) spotlight.enabled = true;
        else spotlight.enabled = false;
    }
}

/// <summary>
/// The level the example and the tests play: a main camera with a post-processing layer, one
/// volume, linear fog, and the local player with a flashlight.
/// </summary>
public static class Level
{
    public static PostProcessVolume Volume { get; private set; }

    public static void Load()
    {
        SceneManager.LoadScene("Level");
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogStartDistance = 20f;
        RenderSettings.fogEndDistance = 60f;
        RenderSettings.fogDensity = 0.02f;

        var view = new GameObject("Main Camera") { tag = "MainCamera" };
        view.transform.localRotation = Quaternion.Euler(10f, 30f, 0f);
        view.AddComponent<Camera>().farClipPlane = 100f;
        view.AddComponent<PostProcessLayer>();

        var exposure = new AutoExposure();
        exposure.keyValue.value = 0.18f;
        exposure.keyValue.overrideState = exposure.eyeAdaptation.overrideState = true;
        var profile = new PostProcessProfile();
        profile.settings.AddRange(new PostProcessEffectSettings[] {
            new Bloom(), new Vignette(), new ColorGrading(), new LensDistortion(), new ChromaticAberration(), exposure });
        foreach (var effect in profile.settings) effect.enabled.value = effect.enabled.overrideState = true;
        Volume = new GameObject("Volume").AddComponent<PostProcessVolume>();
        Volume.profile = profile;

        var player = new GameObject("Player");
        var avatar = player.AddComponent<PlayerAvatar>();
        player.AddComponent<PlayerController>();
        var hand = new GameObject("Hand");
        hand.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
        var beam = new GameObject("Spotlight");
        beam.transform.parent = hand.transform;
        var light = beam.AddComponent<Light>();
        light.type = LightType.Spot;
        light.spotAngle = 50f;
        light.range = 10f;
        var flashlight = new GameObject("Flashlight").AddComponent<FlashlightController>();
        flashlight.spotlight = light;
        flashlight.PlayerAvatar = avatar;
    }
}
