// Stand-in for Unity's engine UI (UnityEngine.UI graphics: Graphic, Text, Image, RawImage, effects).
// Plain data that scripts set and read back; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;

        /// <summary>
        /// Null here, where Unity's Graphic gives a white default texture; an Image with no sprite
        /// also gives null rather than white.
        /// </summary>
        public virtual Texture mainTexture { get { return null; } }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment = TextAnchor.UpperLeft;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type = Type.Simple;

        public override Texture mainTexture
        {
            get { return sprite ? sprite.texture : null; }
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;

        public override Texture mainTexture { get { return texture; } }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect { }

    public class Outline : Shadow { }
}
