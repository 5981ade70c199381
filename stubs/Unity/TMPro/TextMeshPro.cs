// Stand-in for TMPro.TextMeshPro (engine): the world-space text component; all its state is in TMP_Text.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
