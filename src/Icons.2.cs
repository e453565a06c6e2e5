/*
 * Builds three icon sprites on first use and keeps them in static fields, so each is drawn at most
 * once. Draw samples a shape function at the centre of each of 64×64 pixels, in coordinates from
 * −1 to 1 with y upward. Each shape function returns a signed distance, negative inside, and the
 * shapes are combined by union (Min), intersection (Max) and cut-out (Max with a negated shape).
 * Draw turns that distance into an antialiased ink edge plus a dark halo, and colours the ink
 * through a per-pixel colour function.
 */
using System;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// IoV icons, generated in code: soft-edged signed-distance shapes, drawn once into
    /// sprites the game can show as it shows its own.
    /// </summary>
    internal static class Icons
    {
        private const int Size = 64;

        private static Sprite anchor;
        private static Sprite waves;
        private static Sprite house;

        /// <summary>A house: a roof over walls, with a door.</summary>
        internal static Sprite House
        {
            get
            {
                if (house == null)
                    house = Draw("IoV_HouseIcon", HouseShape, (x, y) => Color.white);
                return house;
            }
        }

        private static float HouseShape(float x, float y)
        {
            float top = Triangle(x, y, new Vector2(-0.78f, 0.02f), new Vector2(0.78f, 0.02f), new Vector2(0f, 0.72f));
            float body = Box(x, y + 0.33f, 0.52f, 0.36f);
            float eye = Box(x, y + 0.5f, 0.13f, 0.2f);
            // The roof is united with the walls, and the walls are cut by the door: Max with the
            // negated door box keeps only the wall that lies outside the door.
            return Mathf.Min(top, Mathf.Max(body, -eye));
        }

        /// <summary>An anchor.</summary>
        internal static Sprite Anchor
        {
            get
            {
                if (anchor == null)
                    anchor = Draw("IoV_AnchorIcon", AnchorShape, (x, y) => Color.white);
                return anchor;
            }
        }

        /// <summary>Three waves, one above the other.</summary>
        internal static Sprite Waves
        {
            get
            {
                if (waves == null)
                    // Blue → icy white by height.
                    waves = Draw("IoV_WavesIcon", WavesShape,
                                 (x, y) => Color.Lerp(new Color(0.16f, 0.5f, 0.78f), new Color(0.85f, 0.95f, 1f),
                                                      Mathf.Clamp01(y * 0.6f + 0.55f)));
                return waves;
            }
        }

        private static Sprite Draw(string name, Func<float, float, float> shape, Func<float, float, Color> colour)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.name = name;
            Color[] pixels = new Color[Size * Size];
            float edge = 2f / Size;            // the edge's falloff, in shape units
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size * 2f - 1f;
                    float v = (y + 0.5f) / Size * 2f - 1f;
                    // A dark halo around the silhouette, so it reads on any background.
                    const float halo = 0.08f;
                    // Sampling at 1.12 times the coordinate shrinks the drawing to leave room for
                    // the halo, and dividing by 1.12 brings the distance back to pixel scale.
                    float outside = shape(u * 1.12f, v * 1.12f) / 1.12f;
                    // Alpha is 0.5 on the outline itself and full half an edge inside: with edge
                    // 0.03125, a distance of −0.0156 already gives 1.
                    float inkOf = Mathf.Clamp01(0.5f - outside / edge);                 // the drawing
                    // The halo reaches 0.08 past the outline and is at most 0.7 opaque: at
                    // distance 0.04 the ink is 0 and the halo 0.7.
                    float haloOf = Mathf.Clamp01(0.5f - (outside - halo) / edge) * 0.7f;
                    float alpha = Mathf.Max(inkOf, haloOf);
                    // The colour fades from black to the ink colour by the ink's share of the
                    // alpha, so pure halo is black and full ink takes the ink colour.
                    Color pixel = alpha > 0f ? Color.Lerp(Color.black, colour(u, v), inkOf / alpha) : Color.clear;
                    pixel.a = alpha;
                    pixels[y * Size + x] = pixel;
                }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        private static float AnchorShape(float x, float y)
        {
            float ring = Mathf.Abs(Length(x, y - 0.66f) - 0.13f) - 0.055f;
            float shank = Box(x, y + 0.02f, 0.06f, 0.56f);
            float stock = Box(x, y - 0.36f, 0.33f, 0.055f);
            float crown = Mathf.Abs(Length(x, y + 0.05f) - 0.55f) - 0.06f;
            // Max with y + 0.2 keeps the circle's stroke only where y is below −0.2, leaving just
            // the arc under the shank.
            crown = Mathf.Max(crown, y + 0.2f);            // only the lower crown
            // The two flukes mirror each other; their vertices are listed in opposite order, which
            // Triangle accepts because it reads the winding itself.
            float flukes = Mathf.Min(Triangle(x, y, new Vector2(0.68f, 0.02f), new Vector2(0.4f, -0.16f), new Vector2(0.64f, -0.36f)),
                                     Triangle(x, y, new Vector2(-0.68f, 0.02f), new Vector2(-0.64f, -0.36f), new Vector2(-0.4f, -0.16f)));
            return Mathf.Min(Mathf.Min(ring, shank), Mathf.Min(stock, Mathf.Min(crown, flukes)));
        }

        private static float WavesShape(float x, float y)
        {
            float all = float.MaxValue;
            for (int band = 0; band < 3; band++)
            {
                float line = 0.48f - band * 0.48f;         // 0.48, 0, −0.48
                float phase = band == 1 ? 1.6f : 0f;       // the middle crest out of step
                all = Mathf.Min(all, Wave(x, y - line, phase));
            }
            return all;
        }

        // One crest: a sine swell with rounded ends, as a stroke of width 0.085 whose
        // thickness keeps to its own direction (divided by ~slope) so the swell stays even.
        private static float Wave(float x, float y, float phase)
        {
            // x is clamped to the crest's ends, and past them the horizontal overshoot becomes
            // part of the distance, which rounds the caps.
            float xc = Mathf.Clamp(x, -0.75f, 0.75f);
            float wobble = 0.11f * Mathf.Sin(7.5f * xc + phase);
            float slope = 0.825f * Mathf.Cos(7.5f * xc + phase);
            float over = Mathf.Abs(x) > 0.75f ? Mathf.Abs(x) - 0.75f : 0f;   // past the ends
            // At the steepest point, slope 0.825, the vertical gap is divided by about 1.30.
            float reach = (y - wobble) / Mathf.Sqrt(1f + slope * slope);
            return Length(over, reach) - 0.085f;
        }

        private static float Length(float x, float y) { return Mathf.Sqrt(x * x + y * y); }

        private static float Box(float x, float y, float hx, float hy)
        {
            float dx = Mathf.Abs(x) - hx;
            float dy = Mathf.Abs(y) - hy;
            // Signed distance to an axis-aligned box of half-sizes hx and hy: outside, the
            // Euclidean distance to the nearest side or corner; inside, minus the distance to the
            // nearest side.
            return Length(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)) + Mathf.Min(Mathf.Max(dx, dy), 0f);
        }

        // Signed distance to a triangle: negative inside, zero on its edge.
        private static float Triangle(float x, float y, Vector2 p0, Vector2 p1, Vector2 p2)
        {
            Vector2 p = new Vector2(x, y);
            Vector2 e0 = p1 - p0, e1 = p2 - p1, e2 = p0 - p2;
            Vector2 v0 = p - p0, v1 = p - p1, v2 = p - p2;
            Vector2 q0 = v0 - e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0));
            Vector2 q1 = v1 - e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1));
            Vector2 q2 = v2 - e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2));
            // The sign of the winding, so the inside test below works whichever order the vertices
            // come in.
            float side = Mathf.Sign(e0.x * e2.y - e0.y * e2.x);
            float outside = Mathf.Min(Vector2.Dot(q0, q0), Mathf.Min(Vector2.Dot(q1, q1), Vector2.Dot(q2, q2)));
            float across = Mathf.Min(side * (v0.x * e0.y - v0.y * e0.x),
                                     Mathf.Min(side * (v1.x * e1.y - v1.y * e1.x), side * (v2.x * e2.y - v2.y * e2.x)));
            return -Mathf.Sqrt(outside) * Mathf.Sign(across);
        }
    }
}
