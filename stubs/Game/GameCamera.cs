// Stand-in for the game's GameCamera (game): the player camera, its distance limits and the camera update steps.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_minWaterDistance = 0.3f;
    public float m_nearClipPlaneMax = 0.5f;
    public Camera m_skyCamera;

    private Camera m_camera;
    private float m_distance = 4f;
    private float m_zoomSens = 10f;
    private bool m_freeFly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        // The game's camera object carries the main camera.
        if (m_camera == null)
        {
            m_camera = gameObject.AddComponent<Camera>();
            gameObject.tag = "MainCamera";
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        if (m_freeFly || Player.m_localPlayer == null) return;
        m_distance -= ZInput.GetMouseScrollWheel() * m_zoomSens;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        if (m_camera != null) m_camera.fieldOfView = m_fov;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Transform target = Player.m_localPlayer.transform;
        rot = target.rotation;
        pos = target.position + Vector3.up * 1.8f - rot * Vector3.forward * m_distance;
        float water = Floating.GetLiquidLevel(pos, 1f, LiquidType.All);
        if (pos.y < water + m_minWaterDistance) pos.y = water + m_minWaterDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture() { }
}
