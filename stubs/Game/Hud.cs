// Stand-in for the game's Hud (game): the in-game HUD singleton, its panels and the build-menu steps the plug-in patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public bool m_userHidden;
    public RectTransform m_healthPanel;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_foodBarRoot;
    public RectTransform m_gpRoot;
    public RectTransform m_statusEffectListRoot;
    public Animator m_staggerAnimator;
    public GameObject m_buildHud;
    public TextMeshProUGUI m_buildSelection;
    public GameObject[] m_requirementItems = new GameObject[0];
    public GameObject[] m_pieceCategoryTabs = new GameObject[0];
    public GameObject m_pieceCategoryRoot;
    public GameObject m_pieceSelectionWindow;
    public Button m_closePieceSelectionButton;
    public RectTransform m_pieceListRoot;
    public RectTransform m_pieceListMask;
    public GameObject m_pieceIconPrefab;
    public float m_pieceIconSpacing = 64f;
    public EffectList m_selectItemEffect = new EffectList();
    public BuildUi m_buildUi;
    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIconRoot;
    public Image m_shipWindIcon;
    public GameObject m_fullSail;
    public GameObject m_halfSail;

    private readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    private float m_staggerFlash;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateBuild(player, false);
        UpdateStagger(player, Time.deltaTime);
        UpdateStatusEffects(m_tempStatusEffects);
    }

    /// <summary>
    /// The game also fills the piece list, requirements and selected name here; this stub only
    /// shows m_buildHud in place mode.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        if (m_buildHud != null) m_buildHud.SetActive(player.InPlaceMode());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStagger(Player player, float dt)
    {
        bool visible = player.GetStaggerPercentage() > 0f;
        if (m_staggerAnimator != null) m_staggerAnimator.SetBool("Visible", visible);
        if (visible && Time.time - m_staggerFlash > 1f) { m_staggerFlash = Time.time; StaggerBarFlash(); }
    }

    /// <summary>
    /// Does not flash the stagger bar, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StaggerBarFlash() { }

    /// <summary>
    /// Shows no status effect icons, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetFadeDuration(Player player) => 1f;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InBuildUi() => m_buildUi != null && m_buildUi.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseBuildUi() { if (m_buildUi != null) m_buildUi.Close(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        if (m_pieceSelectionWindow != null) m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HidePieceSelection()
    {
        if (m_pieceSelectionWindow != null) m_pieceSelectionWindow.SetActive(false);
    }

    private void OnLeftClickCategory(UIInputHandler ih)
    {
        int index = System.Array.IndexOf(m_pieceCategoryTabs, ih.gameObject);
        if (index >= 0 && Player.m_localPlayer != null) Player.m_localPlayer.SetBuildCategory((Piece.PieceCategory)index);
    }

    /// <summary>
    /// Fills in nothing, unlike the game, which shows the piece's name, description and
    /// requirements.
    /// </summary>
    private void SetupPieceInfo(Piece piece) { }
}
