// Stand-in for Unity's UI module: the HUD image and canvas group the plugin sets. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { } }

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
