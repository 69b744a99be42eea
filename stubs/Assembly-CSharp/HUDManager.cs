// Stand-in for the game's code (Assembly-CSharp.dll): the HUD manager and the HUD parts that the
// plugin reads, some of them by name through reflection, so the names are spelled as the plugin
// spells them. The host builds the HUD and fills these fields.
using UnityEngine;

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public Animator planetIntroAnimator;
    public GameObject HUDContainer;
    public HUDElement PlayerInfo;
    public TextLabel planetInfoHeaderText;
    public TextLabel planetInfoSummaryText;
    public TextLabel planetRiskLevelText;
    public ScreenImage playerScreenTexture;

    private void Awake()
    {
        Instance = this;
    }
}

public sealed class HUDElement
{
    public CanvasGroup canvasGroup;
}

// A text drawn on the HUD.
public sealed class TextLabel : MonoBehaviour
{
    public string text;
}

// An image drawn on the HUD.
public sealed class ScreenImage : MonoBehaviour
{
    // The nearest Canvas at or above the image.
    public Canvas canvas
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Canvas found = (Canvas)t.GetComponent(typeof(Canvas));
                if (found != null) return found;
            }
            return null;
        }
    }
}
