// Stand-in for TMPro.TextMeshProUGUI (engine): the UI text component; all its state is in TMP_Text.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
