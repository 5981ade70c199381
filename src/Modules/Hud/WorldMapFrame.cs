using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// The large map's title plate: the world's name over the map while it is open. It stays up with
/// the inventory, as the map does.
/// </summary>
public class WorldMapFrame : HudElement
{
    public override string Id => "WorldMap";
    public override string Title => "World Map";
    // Docked to the large map.
    public override bool Movable => false;

    private TextMeshProUGUI title;
    private string shown;

    protected override void Build()
    {
        shown = null;
        var plate = Theme.Rect("TitlePlate", Root, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(-160, 4), new Vector2(160, 46));
        Theme.PlaqueImg(plate).raycastTarget = false;
        title = Theme.Label(plate, "", 22f, Theme.Gold, TextAlignmentOptions.Center, true);
    }

    protected override bool VisibleNow() =>
        Minimap.IsOpen() && Minimap.instance.m_mapImageLarge != null && Minimap.instance.m_mapImageLarge.gameObject.activeInHierarchy;

    public override void Tick(Player p)
    {
        var mm = Minimap.instance;
        if (mm == null || mm.m_mapImageLarge == null) return;
        MinimapFrame.Cover(Root, mm.m_mapImageLarge.rectTransform);
        var name = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
        if (name != shown) { shown = name; title.text = name; }
    }
}
