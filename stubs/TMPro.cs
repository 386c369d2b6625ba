// Stand-in for TextMesh Pro (TMPro): text components holding a string and a font asset that
// names its source Font. Nothing renders.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        public TMP_FontAsset() { }
        /// <summary>Stand-in only: an asset made from the given Font.</summary>
        public TMP_FontAsset(UnityEngine.Font sourceFontFile) { this.sourceFontFile = sourceFontFile; } // stand-in only
        public UnityEngine.Font sourceFontFile { get; }
    }

    public abstract class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
