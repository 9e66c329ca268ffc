// Stand-in for the 2D Animation package's SpriteSkin component: marks a renderer that a bone rig deforms.
namespace UnityEngine.U2D.Animation
{
    public class SpriteSkin : MonoBehaviour { }
}
