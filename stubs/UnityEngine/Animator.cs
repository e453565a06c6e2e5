// Stand-in for Unity's Animator and its parameter types (UnityEngine): keeps the parameter values set on it; no state machine runs.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
        public bool loop;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public bool keepAnimatorStateOnDisable;

        // The controller's parameters (empty when there is no controller).
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];

        // Values set by name, and triggers set and not yet reset.
        public Dictionary<string, float> floats = new Dictionary<string, float>();
        public Dictionary<string, int> ints = new Dictionary<string, int>();
        public Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public HashSet<string> triggers = new HashSet<string>();

        // The state layer 0 is in, and whether it is moving between states.
        public AnimatorStateInfo currentState;
        public bool inTransition;

        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) =>
            bools.TryGetValue(name, out bool b) ? b : Default(name)?.defaultBool ?? false;

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) =>
            floats.TryGetValue(name, out float f) ? f : Default(name)?.defaultFloat ?? 0f;

        public void SetInteger(string name, int value) => ints[name] = value;

        public void SetTrigger(string name) => triggers.Add(name);

        public void ResetTrigger(string name) => triggers.Remove(name);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => currentState;

        public bool IsInTransition(int layerIndex) => inTransition;

        // Evaluating the animation does nothing here: there is no state machine.
        public void Update(float deltaTime) { }

        private AnimatorControllerParameter Default(string name) =>
            System.Array.Find(parameters, p => p != null && p.name == name);
    }
}
