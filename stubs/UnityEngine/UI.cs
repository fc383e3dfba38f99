// A plain stand-in for the Unity engine's UI (UnityEngine.UI) and TextMeshPro (TMPro): the
// components keep the values that the scripts and the player set; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : Component
    {
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public float fillAmount = 1f;
        public Sprite sprite;
    }

    public class Selectable : Component
    {
        public bool interactable = true;
    }

    public class Button : Selectable { }

    public class Slider : Selectable
    {
        public float value;
    }

    public class Toggle : Selectable
    {
        public bool isOn;
    }

    public class ToggleGroup : Component { }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
    }
}
