// Stand-in for Unity's Behaviour (UnityEngine): a component that can be enabled and disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool engineEnabled = true;

        public bool enabled
        {
            get => engineEnabled;
            set
            {
                if (engineEnabled == value) return;
                engineEnabled = value;
                if (this is MonoBehaviour mb) mb.EngineEnabledChanged();
            }
        }

        public bool isActiveAndEnabled => engineEnabled && (object)engineGameObject != null && engineGameObject.activeInHierarchy;
    }
}
