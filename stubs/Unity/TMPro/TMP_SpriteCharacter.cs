// Stand-in for TMPro.TMP_SpriteCharacter (engine): a named sprite of a sprite asset.
namespace TMPro
{
    public class TMP_SpriteCharacter
    {
        public string name { get; set; }
    }
}
