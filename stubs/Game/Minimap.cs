// Stand-in for the game's Minimap (game): pins kept in a list, explored map cells kept in a bit array and cleared from the fog texture.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }
    public enum PinType { None, Boss }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    private const float ExploreRadius = 100f;

    public static Minimap instance;
    public GameObject m_smallRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public Texture2D m_mapTexture;
    public MapMode m_mode = MapMode.Small;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float LargeZoom = 1f;
    private Texture2D m_fogTexture;
    private Texture2D m_heightTexture;
    private bool m_hasGenerated;
    private List<PinData> m_pins = new List<PinData>();
    private BitArray m_explored;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false) { name = "_FogTex" };
        var fog = new Color32[m_textureSize * m_textureSize];
        for (int i = 0; i < fog.Length; i++) fog[i] = new Color32(255, 255, 255, 255);
        m_fogTexture.SetPixels32(fog);
        m_fogTexture.Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdateExplore(Time.deltaTime, Player.m_localPlayer);
        UpdatePins();
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    /// <summary>
    /// Always false here; the game's version is true while a pin name is being typed on the large
    /// map.
    /// </summary>
    public static bool InTextInput() => false;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        if (player != null) Explore(player.transform.position, ExploreRadius);
    }

    // Marks every map cell within radius of p as explored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        int r = (int)Mathf.Ceil(radius / m_pixelSize);
        int c = m_textureSize / 2;
        int px = Mathf.RoundToInt(p.x / m_pixelSize + c), py = Mathf.RoundToInt(p.z / m_pixelSize + c);
        bool changed = false;
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && new Vector2(x - px, y - py).magnitude <= r)
                    changed |= Explore(x, y);
        if (changed) m_fogTexture.Apply();
    }

    // True when the cell was not explored before.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
        return true;
    }

    private bool IsExplored(Vector3 worldPoint)
    {
        int c = m_textureSize / 2;
        int x = Mathf.RoundToInt(worldPoint.x / m_pixelSize + c), y = Mathf.RoundToInt(worldPoint.z / m_pixelSize + c);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    /// <summary>
    /// Always the world origin here; the game's version maps the mouse position on the large map to
    /// a world point.
    /// </summary>
    private Vector3 ScreenToWorldPoint(Vector3 mousePos) => Vector3.zero;

    /// <summary>
    /// exploredOthers is ignored and the fog texture is left as it was; the game's version also
    /// draws both arrays into the fog.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetAndExplore(BitArray explored, BitArray exploredOthers)
    {
        m_explored = explored != null && explored.Length == m_textureSize * m_textureSize
            ? new BitArray(explored) : new BitArray(m_textureSize * m_textureSize);
    }
}
