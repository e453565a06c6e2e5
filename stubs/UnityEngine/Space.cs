// Stand-in for Unity's Space (UnityEngine): the frame a Transform rotation is given in.
namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }
}
