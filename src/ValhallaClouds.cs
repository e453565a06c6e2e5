/*
 * Builds Valhalla's three cloud layers and its rising light motes as children of a given sky
 * transform. Build makes two Perlin-noise textures and passes each layer to Layer. Layer meshes a
 * disc that fades towards its rim and gives it a material in its own render queue. Only the lowest
 * layer gets a floored texture and an extra invisible double-sided copy. Motes sets up a looping
 * particle system that uses Dot's texture. Find picks shaders by name for all of them, and each
 * builder gives up if the shader it needs is missing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Valhalla's clouds: three see-through cloud layers, flat discs set below the sky's
    /// centre that fade out towards their rims, each with its own height, tint and
    /// tiling; and motes of warm light drifting slowly upwards.
    /// </summary>
    internal static class ValhallaClouds
    {
        /// <summary>The three layers of valhalla, from the biggest.</summary>
        internal static readonly string[] Layers = { "IoV_CloudDeck", "IoV_CloudMid", "IoV_CloudWisps" };

        /// <summary>
        /// Nothing is cached: each call makes new textures, meshes, materials and GameObjects under
        /// the sky.
        /// </summary>
        internal static void Build( Transform sky )
        {
            Shader cloudShader = Find( "Sprites/Default" );
            // When the shader is missing, no layer is built and only a warning is logged.
            if ( cloudShader == null ) { Plugin.Log.LogWarning( "Valhalla: no see-through shader for the clouds" ); return; }

            // A lower scale gives bigger blobs, and cover sets how much of the texture is opaque.
            // Seed shifts where the noise is sampled, so the two textures differ.
            Texture2D stormy = CloudTexture( 256, 4.0f, 0.42f, 7.3f );
            Texture2D fair = CloudTexture( 256, 6.0f, 0.55f, 19.1f );

            //                  height  alpha  tint                              tile  texture  shader       queue floor  depth
            Layer( sky, Layers[ 0 ], -72f, 0.97f, new Color( 0.78f, 0.64f, 0.74f ), 300f, stormy, cloudShader, 2980, 0.62f, true );
            // The middle layer reuses the stormy texture unchanged, because the deck's floor only
            // altered a copy. Its 190 m tile repeats it at a different size from the deck's 300 m.
            Layer( sky, Layers[ 1 ], -56f, 0.8f,  new Color( 1.0f, 0.85f, 0.78f ),  190f, stormy, cloudShader, 2981, 0f,    false );
            // Queues 2980 to 2982 draw the layers in order from lowest to highest, so each higher
            // layer blends over the ones below it.
            Layer( sky, Layers[ 2 ], -38f, 0.38f, new Color( 1.0f, 0.93f, 0.86f ),  110f, fair,   cloudShader, 2982, 0f,    false );
        }

        /// <summary>
        /// A cloud layer: a flat disc of rings around a centre point, spaced ever wider out
        /// to 2600 m, fully opaque up to 900 m and fading to nothing at the rim.
        /// </summary>
        /// <param name="y">The layer's height below the sky's centre.</param>
        /// <param name="floor">The lowest alpha the texture keeps; 0 leaves it as it is.</param>
        /// <param name="depth">Whether an invisible two-sided copy is drawn just before the layer.</param>
        private static void Layer( Transform sky, string name, float y, float alpha, Color tint, float tile, Texture2D texture, Shader shader, int queue, float floor, bool depth )
        {
            // This gives 1 + 40 × 72 = 2881 vertices, and 72 + 39 × 72 × 2 = 5688 triangles.
            const int rings = 40, segments = 72;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();

            // Vertex 0 is the centre. Ring r's vertex s sits at index 1 + (r − 1) × segments + s.
            verts.Add( Vector3.zero ); uvs.Add( Vector2.zero ); cols.Add( new Color( tint.r, tint.g, tint.b, alpha ) );
            for ( int ring = 1; ring <= rings; ring++ )
            {
                float t = ring / (float)rings;
                // Squaring t packs rings near the centre and spaces them wider outwards. Ring 1 is
                // at 1.6 m, ring 20 at 650 m and ring 40 at 2600 m.
                float radius = 2600f * t * t;
                // Ring 23 (860 m) keeps full alpha. Ring 24 (936 m) gives (36/1700) = 0.02, so
                // fade is about 0.999. At ring 40 the ratio is 1, so fade is 0 and the rim is
                // fully clear.
                float fade = radius <= 900f ? 1f : 1f - Mathf.SmoothStep( 0f, 1f, ( radius - 900f ) / 1700f );
                for ( int s = 0; s < segments; s++ )
                {
                    float angle = s * Mathf.PI * 2f / segments;
                    float x = Mathf.Cos( angle ) * radius, z = Mathf.Sin( angle ) * radius;
                    verts.Add( new Vector3( x, 0f, z ) );
                    // UVs are in metres divided by tile, giving one texture repeat per tile
                    // metres. This relies on the texture's Repeat wrap mode.
                    uvs.Add( new Vector2( x / tile, z / tile ) );
                    // The fade rides in the vertex colour's alpha, which Sprites/Default
                    // multiplies with the texture.
                    cols.Add( new Color( tint.r, tint.g, tint.b, alpha * fade ) );
                }
            }
            // The centre fan joins vertex 0 to ring 1. The modulo wraps the last segment back to
            // the first.
            for ( int s = 0; s < segments; s++ ) { tris.Add( 0 ); tris.Add( 1 + ( s + 1 ) % segments ); tris.Add( 1 + s ); }
            for ( int ring = 1; ring < rings; ring++ )
            {
                // inner and outer are the first indices of two neighbouring rings.
                int inner = 1 + ( ring - 1 ) * segments, outer = 1 + ring * segments;
                for ( int s = 0; s < segments; s++ )
                {
                    int next = ( s + 1 ) % segments;
                    tris.Add( inner + s ); tris.Add( inner + next ); tris.Add( outer + s );
                    // Two triangles per quad between the rings, wound the same way as the fan.
                    tris.Add( inner + next ); tris.Add( outer + next ); tris.Add( outer + s );
                }
            }

            var mesh = new Mesh(); mesh.name = name;
            // Vertices must be set before triangles, because the triangle indices are checked
            // against the vertex count.
            mesh.SetVertices( verts ); mesh.SetUVs( 0, uvs ); mesh.SetColors( cols ); mesh.SetTriangles( tris, 0 ); mesh.RecalculateBounds();
            var root = new GameObject( name );
            // With worldPositionStays false, the height below is taken relative to the sky.
            root.transform.SetParent( sky, false );
            root.transform.localPosition = new Vector3( 0, y, 0 );
            var mfl = root.AddComponent<MeshFilter>(); mfl.sharedMesh = mesh;
            var mr = root.AddComponent<MeshRenderer>();
            // Flooring makes a new texture, so the source shared with other layers stays
            // unchanged.
            var mat = new Material( shader ) { name = name, mainTexture = floor > 0f ? Floored( texture, floor ) : texture, renderQueue = queue };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;

            // The depth copy appears only when depth is asked for and a supported Unlit/Invis
            // shader is loaded.
            var depthShader = depth ? Find( "Unlit/Invis" ) : null;
            if ( depthShader == null ) return;

            // Both faces, drawn one place earlier in the queue.
            var flip = new List<int>( tris );
            // The copy keeps every original triangle and appends each one again with its last two
            // indices swapped, which gives reversed winding and faces on both sides.
            for ( int t = 0; t < tris.Count; t += 3 ) { flip.Add( tris[ t ] ); flip.Add( tris[ t + 2 ] ); flip.Add( tris[ t + 1 ] ); }
            // Only positions and triangles are set, with no UVs or colours.
            var dm = new Mesh(); dm.name = name + "_Depth"; dm.SetVertices( verts ); dm.SetTriangles( flip, 0 ); dm.RecalculateBounds();
            // As a child with no offset, it sits exactly on the layer.
            var dobj = new GameObject( name + "_Depth" ); dobj.transform.SetParent( root.transform, false );
            var dmf = dobj.AddComponent<MeshFilter>(); dmf.sharedMesh = dm;
            var dmr = dobj.AddComponent<MeshRenderer>();
            // One queue place lower, so it draws just before its layer.
            var dmat = new Material( depthShader ) { renderQueue = queue - 1 };
            dmr.sharedMaterial = dmat;
            dmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; dmr.receiveShadows = false;
        }

        /// <summary>A copy of the texture whose alpha never falls below the floor.</summary>
        private static Texture2D Floored( Texture2D source, float floor )
        {
            var pixels = source.GetPixels();
            for ( int i = 0; i < pixels.Length; i++ )
                pixels[ i ].a = Mathf.Lerp( floor, 1, pixels[ i ].a );
            // Mipmapped and repeating, matching the source so the layer tiles the same way.
            var result = new Texture2D( source.width, source.height, TextureFormat.RGBA32, true );
            result.wrapMode = TextureWrapMode.Repeat;
            result.SetPixels( pixels );
            result.Apply( true );
            return result;
        }

        /// <summary>A tiling cloud texture from Perlin noise: lighter where denser, see-through where the noise is below the cover.</summary>
        private static Texture2D CloudTexture( int size, float scale, float cover, float seed )
        {
            var texture = new Texture2D( size, size, TextureFormat.RGBA32, true );
            texture.name = "IoV_Clouds";
            texture.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color[ size * size ];
            for ( int row = 0; row < size; row++ )
                for ( int col = 0; col < size; col++ )
                {
                    // u and v run from 0 up to just under 1. Seamless therefore makes column 0
                    // follow on from the last column.
                    float u = (float)col / size, v = (float)row / size;
                    float noise = Seamless( u, v, scale, seed );
                    // The cut is 1 − cover, which is 0.58 for the stormy texture. Noise of 0.58
                    // gives alpha 0, 0.755 gives 0.5, and 0.93 or more gives 1.
                    float a = Mathf.SmoothStep( 0f, 1f, Mathf.Clamp01( ( noise - ( 1f - cover ) ) / 0.35f ) );
                    // Brightness runs from 0.5 to 1. For example, noise of 0.5 gives 0.5 + 0.5 ×
                    // 0.38 ≈ 0.69.
                    float light = 0.5f + 0.5f * Mathf.Pow( noise, 1.4f );
                    pixels[ row * size + col ] = new Color( light, light, light, a );
                }
            texture.SetPixels( pixels );
            texture.Apply( true );
            return texture;
        }

        /// <summary>Noise blended with its shifted copies so it wraps at the texture's edges.</summary>
        private static float Seamless( float u, float v, float scale, float seed )
        {
            // The four samples are shifted by one whole period. At u = 1 the weight falls fully on
            // the u − 1 sample, which equals the u = 0 sample, so opposite edges match. The same
            // holds for v.
            float a = Fbm( u, v, scale, seed );
            float b = Fbm( u - 1f, v, scale, seed );
            float c = Fbm( u, v - 1f, scale, seed );
            float d = Fbm( u - 1f, v - 1f, scale, seed );
            return Mathf.Lerp( Mathf.Lerp( a, b, u ), Mathf.Lerp( c, d, u ), v );
        }

        /// <summary>Four octaves of Perlin noise.</summary>
        private static float Fbm( float u, float v, float scale, float seed )
        {
            // The weights 0.55, 0.275, 0.1375 and 0.06875 sum to 1.03125, so dividing by 1.03
            // gives roughly 0 to 1. The clamp catches Perlin's small overshoot. Frequency doubles
            // from scale to 8 × scale.
            float sum = 0f, weight = 0.55f, frequency = scale;
            for ( int octave = 0; octave < 4; octave++ )
            {
                // The per-octave offsets stop the octaves from sampling the same region.
                sum += weight * Mathf.PerlinNoise( u * frequency + seed + octave * 13.7f, v * frequency + seed * 0.7f + octave * 7.1f );
                weight *= 0.5f;
                frequency *= 2f;
            }
            return Mathf.Clamp01( sum / 1.03f );
        }

        /// <summary>Motes of warm light rising slowly over a wide box around the sky's centre, fading in and out.</summary>
        internal static void Motes( Transform sky )
        {
            Shader shader = Find( "Legacy Shaders/Particles/Additive" );
            // additive records which shader was found, so _TintColor is set only on the particle
            // shader.
            bool additive = shader != null;
            if ( shader == null ) shader = Find( "Sprites/Default" );
            // If neither shader is found, no motes are made and nothing is logged.
            if ( shader == null ) return;

            var root = new GameObject( "IoV_ValhallaMotes" );
            root.transform.SetParent( sky, false );
            root.transform.localPosition = new Vector3( 0, 2, 0 );
            var ps = root.AddComponent<ParticleSystem>();

            var main = ps.main;
            main.duration = 10f;
            main.loop = true;
            // Prewarm starts the looping system as if it had already run, so motes fill the box at
            // once.
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve( 10f, 16f );
            main.startSpeed = new ParticleSystem.MinMaxCurve( 0.05f, 0.25f );
            main.startSize = new ParticleSystem.MinMaxCurve( 0.07f, 0.16f );
            main.startColor = new ParticleSystem.MinMaxGradient( new Color( 1f, 0.86f, 0.5f, 0.9f ), new Color( 1f, 0.95f, 0.75f, 0.7f ) );
            // At 18 per second living 10 to 16 s, about 180 to 288 motes are alive. The cap of 260
            // can therefore clip the upper end.
            main.maxParticles = 260;
            // Local space keeps the motes moving with the sky.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.playOnAwake = true;

            var emission = ps.emission;
            emission.rateOverTime = 18f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3( 150f, 6f, 150f );

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve( -0.1f, 0.1f );
            velocity.y = new ParticleSystem.MinMaxCurve( 0.08f, 0.22f );
            velocity.z = new ParticleSystem.MinMaxCurve( -0.1f, 0.1f );

            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            var fade = new Gradient();
            // Alpha rises from 0 to 1 over the first 20% of a mote's life, holds until 75%, and
            // then falls back to 0.
            fade.SetKeys( new[] { new GradientColorKey( Color.white, 0 ), new GradientColorKey( Color.white, 1 ) },
                new[] { new GradientAlphaKey( 0, 0 ), new GradientAlphaKey( 1, 0.2f ), new GradientAlphaKey( 1, 0.75f ), new GradientAlphaKey( 0, 1 ) } );
            colour.color = fade;

            // Adding a ParticleSystem also adds its renderer, so this lookup finds one.
            var pr = root.GetComponent<ParticleSystemRenderer>();
            var mat = new Material( shader ) { mainTexture = Dot() };
            if ( additive ) mat.SetColor( "_TintColor", new Color( 0.5f, 0.45f, 0.3f, 0.5f ) );
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; pr.receiveShadows = false;
        }

        /// <summary>A soft white dot, fading out from its centre.</summary>
        internal static Texture2D Dot()
        {
            // Clamp without mipmaps keeps the dot from bleeding across the edges.
            var texture = new Texture2D( 32, 32, TextureFormat.RGBA32, false );
            texture.wrapMode = TextureWrapMode.Clamp;
            for ( int row = 0; row < 32; row++ )
                for ( int col = 0; col < 32; col++ )
                {
                    // The half-pixel offset centres the distance on the 32×32 grid. Corner pixels
                    // reach about 1.37 and clamp to alpha 0.
                    float distance = new Vector2( col - 16f + 0.5f, row - 16f + 0.5f ).magnitude / 16f;
                    float a = Mathf.Clamp01( 1f - distance );
                    // Squaring softens the falloff, so distance 0.5 gives alpha 0.25.
                    a *= a;
                    texture.SetPixel( col, row, new Color( 1f, 1f, 1f, a ) );
                }
            texture.Apply();
            return texture;
        }

        /// <summary>A loaded shader by name, if the machine supports it.</summary>
        internal static Shader Find( string name )
        {
            // This scans every loaded shader on each call, not only those in Resources folders. It
            // returns the first supported name match, or null if there is none.
            foreach ( var shader in Resources.FindObjectsOfTypeAll<Shader>() )
                if ( shader != null && shader.name == name && shader.isSupported ) return shader;
            return null;
        }
    }
}
