// Stand-in for Unity (engine): the UI graphics that the add-on's canvas scripts use. Nothing is drawn.
namespace UnityEngine.UI
{
    /// <summary>
    /// A UI element drawn with a material and a colour.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        private Material m_Material;

        public Material material { get { return m_Material ??= new Material(); } set { m_Material = value; } }
        public Material materialForRendering => material;
        public Color color { get; set; } = Color.white;
    }

    /// <summary>An image.</summary>
    public class Image : Graphic { }
}
