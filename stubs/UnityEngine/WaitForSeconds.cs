// Stand-in for Unity's WaitForSeconds (UnityEngine): a coroutine waits this long in game time.
namespace UnityEngine
{
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
