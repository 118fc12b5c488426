// Stand-in for Unity's UnityEngine.Sprite: an image asset reference, no rendering.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
    }
}
