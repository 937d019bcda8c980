// Stand-in for the game's view of the world: the game camera that follows the player's eye, the
// environment manager that applies weather and the sun each frame, the mist emitters, camera
// effects and the audio manager's mixers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public float m_distance = 2f;
    private Camera m_camera;
    private void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    public static bool InFreeFly() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }
    /// <summary>Sits a little behind the player's eye and looks where the eye looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt) => Follow();
    public void Follow()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Quaternion look = player.m_eye.rotation;
        transform.SetPositionAndRotation(player.m_eye.position - look * Vector3.forward * m_distance, look);
        if (m_skyCamera) m_skyCamera.fieldOfView = m_camera.fieldOfView;
    }
    /// <summary>The cursor is free while a window is open, else locked to the view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensityDay, m_fogDensityNight, m_fogDensityMorning, m_fogDensityEvening, m_rainCloudAlpha;
    public GameObject[] m_psystems;
    public GameObject m_envObject;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new();
    public float m_dayLengthSec = 1200f;
    public string m_currentEnvName = "";
    private float m_smoothDayFraction = .3f;
    /// <summary>What SetEnv last applied: the environment's name, its fog and the sun's day fraction.</summary>
    public string AppliedEnvironment { get; private set; } = "";
    public float AppliedFog { get; private set; }
    public float AppliedDayFraction { get; private set; }
    private void Awake() { instance = this; }

    /// <summary>Time moves on and the current weather is applied for this moment of the day.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        m_smoothDayFraction = Mathf.Repeat(m_smoothDayFraction + dt / m_dayLengthSec, 1f);
        EnvSetup env = m_environments.Find(e => e.m_name == m_currentEnvName) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env == null) return;
        float day = m_smoothDayFraction;
        float dayInt = Mathf.Clamp01(1f - Math.Abs(day - .5f) * 4f), nightInt = Mathf.Clamp01(Math.Abs(day - .5f) * 4f - 1f);
        float morningInt = day < .5f ? 1f - dayInt - nightInt : 0f, eveningInt = day >= .5f ? 1f - dayInt - nightInt : 0f;
        SetEnv(env, dayInt, nightInt, morningInt, eveningInt, dt);
    }
    /// <summary>Applies the environment's fog for the time of day and the sun's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        AppliedEnvironment = env.m_name;
        AppliedFog = env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt;
        float sunFraction = m_smoothDayFraction;
        AppliedDayFraction = sunFraction;
    }
}

public class MistEmitter : MonoBehaviour
{
    private ParticleSystem m_psystem;
    private void Awake() { m_psystem = GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(); }
    /// <summary>Keeps its mist around the emitter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (m_psystem) m_psystem.transform.position = transform.position; }
}

public class DistantFogEmitter : MonoBehaviour
{
    private ParticleSystem[] m_psystems = Array.Empty<ParticleSystem>();
    private void Awake() { m_psystems = GetComponentsInChildren<ParticleSystem>(true); }
    /// <summary>Keeps the distant fog around the main camera.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { Camera main = Utils.GetMainCamera(); if (main) transform.position = main.transform.position; }
}

public class ParticleMist : MonoBehaviour
{
    /// <summary>The mist drifts slowly with the wind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { transform.position += new Vector3(.1f, 0f, 0f) * Time.deltaTime; }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    private void Awake() { instance = this; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_guiMixer;
    private static float s_sfxVolume = 1f;
    private void Awake() { instance = this; }
    public static float GetSFXVolume() => s_sfxVolume;
}
