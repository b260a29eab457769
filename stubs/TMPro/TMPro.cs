// Stand-in for TextMeshPro: text components that hold their text and font, and font assets that
// answer which characters they hold.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public HashSet<char> Characters { get; } = new HashSet<char>();
        public bool HasCharacter(char character, bool searchFallbacks = false) => Characters.Contains(character);
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public class TMP_Text : Behaviour
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Behaviour
    {
        public string text { get; set; } = "";
    }
}
