// Stand-in for Unity's Shader (UnityEngine): one cached instance per name, with the property list it is given (empty by default).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        public bool isSupported = true;

        // Declared properties, in order (a stand-in shader has none unless given some).
        public List<string> propertyNames = new List<string>();
        public List<ShaderPropertyType> propertyTypes = new List<ShaderPropertyType>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // A cached shader that was destroyed (Engine.Reset) is made again.
            if (!byName.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                byName[name] = shader;
            }
            return shader;
        }

        public int GetPropertyCount() => propertyNames.Count;

        public string GetPropertyName(int propertyIndex) => propertyNames[propertyIndex];

        public ShaderPropertyType GetPropertyType(int propertyIndex) => propertyTypes[propertyIndex];

        public bool Declares(string name) => propertyNames.Contains(name);
    }
}
