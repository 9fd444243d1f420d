/*
 * Stand-in for Unity UI (UnityEngine.UI), which can't be had here: the graphics that the gauge
 * draws with. Nothing is rendered.
 */
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        // The nearest Canvas on this object or a parent.
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var found = t.gameObject.GetComponent<Canvas>();
                    if (found) return found;
                }
                return null;
            }
        }
    }

    public class Image : Graphic { }
}
