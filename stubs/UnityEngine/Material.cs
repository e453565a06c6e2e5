// Stand-in for Unity's Material and MaterialPropertyBlock (UnityEngine): named property stores, no drawing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = -1;
        public string[] shaderKeywords = new string[0];

        // The renderer whose own copy this is (see Renderer.material).
        public Renderer owner;

        // Properties set on this material (colours, floats, textures), by name.
        public Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Dictionary<string, float> floats = new Dictionary<string, float>();
        public Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        // A property exists if the shader declares it or once it has been set.
        public bool HasProperty(string name) =>
            colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name)
            || (shader != null && shader.Declares(name));

        public void SetColor(string name, Color value) => colors[name] = value;

        /// <summary>
        /// A colour never set reads as transparent black here, even when HasProperty reports it
        /// through the shader; in Unity such a property holds the shader's default value.
        /// </summary>
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

        public void EnableKeyword(string keyword)
        {
            if (System.Array.IndexOf(shaderKeywords, keyword) >= 0) return;
            var list = new List<string>(shaderKeywords) { keyword };
            shaderKeywords = list.ToArray();
        }

        // Nothing is drawn; the pass is reported as set.
        public bool SetPass(int pass) => true;
    }

    /// <summary>
    /// Holds only colours, while Unity's block also takes floats, vectors, textures and matrices.
    /// </summary>
    public class MaterialPropertyBlock
    {
        public Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;

        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void Clear() => colors.Clear();
    }
}
