// Stand-in for Unity's UI module (UnityEngine.UIModule.dll): the canvas and the canvas group. The
// plugin loads CanvasGroup by the name "UnityEngine.CanvasGroup, UnityEngine.UIModule".
namespace UnityEngine
{
    // Fades everything under its object; a player sees the product of the groups' alphas.
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class Canvas : Behaviour
    {
        // The topmost Canvas at or above this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = (Canvas)t.GetComponent(typeof(Canvas));
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }
    }
}
