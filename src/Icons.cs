using System;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Small map glyphs.  Each is a signed-distance shape sampled over a
    /// 64px texture with a short anti-aliased edge and a dark halo, so it
    /// reads against every map colour.
    /// </summary>
    internal static class Icons
    {
        const int Size = 64;
        /// <summary>
        /// Each sprite is drawn once on first use and cached. Unity's null check also redraws one
        /// that was destroyed.
        /// </summary>
        static Sprite anchor, waves, house, whirlpool;

        internal static Sprite Whirlpool => whirlpool != null ? whirlpool : (whirlpool = Draw("IoV_WhirlpoolIcon", WhirlpoolShape, (x, y) => Color.white));
        static float WhirlpoolShape(float x, float y)
        {
            // The floor keeps Log away from zero at the exact centre.
            float radius = Mathf.Max(Length(x, y), .0001f);
            // Three ribands wrapping the centre.
            float phase = (Mathf.Atan2(y, x) + Mathf.Log(radius) * 1.8f) * 3f / (2f * Mathf.PI);
            // Distance to the nearest whole phase, turned back into an angle. The range is 0 to
            // π/3.
            float ribbon = Mathf.Abs(phase - Mathf.Round(phase)) * Mathf.PI * 2f / 3f;
            // Ribbons widen with radius, then taper past .7. At r=.5 the width is .08; at r=1 the
            // growth term is scaled by .4.
            float width = .03f + .1f * radius * (1f - Mathf.Max(0, (radius - .7f) / .3f) * .6f);
            // Spirals are cut off outside radius .92 and inside .13, leaving a gap around the eye.
            float spirals = Mathf.Max(Mathf.Max(ribbon * radius / Mathf.Sqrt(4.24f) - width, radius - .92f), .13f - radius);
            // A small disc in the middle.
            float eye = radius - .07f;
            return Mathf.Min(spirals, eye);
        }

        internal static Sprite House => house != null ? house : (house = Draw("IoV_HouseIcon", HouseShape, (x, y) => Color.white));
        static float HouseShape(float x, float y)
        {
            float roof = Triangle(x, y, new Vector2(-.78f, .02f), new Vector2(.78f, .02f), new Vector2(0, .72f));
            float body = Box(x, y + .33f, .52f, .36f);
            float door = Box(x, y + .5f, .13f, .2f);
            // The door is carved from the body, then joined with the roof. The door's span, -.7 to
            // -.3, reaches past the body's bottom at -.69.
            return Mathf.Min(roof, Mathf.Max(body, -door));
        }

        internal static Sprite Anchor => anchor != null ? anchor : (anchor = Draw("IoV_AnchorIcon", AnchorShape, (x, y) => Color.white));
        /// <summary>
        /// Colour gets unscaled -1..1 coordinates. The fade runs from blue at y≤-.92 to white at
        /// y≥.75.
        /// </summary>
        internal static Sprite Waves => waves != null ? waves : (waves = Draw("IoV_WavesIcon", WavesShape, (x, y) => Color.Lerp(new Color(0.16f, 0.50f, 0.78f), new Color(0.85f, 0.95f, 1f), Mathf.Clamp01(y * .6f + .55f))));

        static Sprite Draw(string name, Func<float, float, float> shape, Func<float, float, Color> colour)
        {
            var tex=new Texture2D(Size,Size,TextureFormat.RGBA32,false){name=name};
            var pixels=new Color[Size*Size];
            float aa=2f/Size;           // anti-aliasing band in UV units
            for(int y=0;y<Size;y++)
            for(int x=0;x<Size;x++)
            {
                // Pixel centres: x=0 maps to -0.984. Row 0 is the bottom in SetPixels, so y points
                // up.
                float ux=(x+.5f)/Size*2-1, uy=(y+.5f)/Size*2-1;   // -1..1, y up
                // Shrink the shapes slightly so they keep a transparent
                // margin, keeping distances in texture units.
                float d=shape(ux*1.12f,uy*1.12f)/1.12f;
                // Alpha is .5 on the edge, 1 at half a pixel inside and 0 at half a pixel outside.
                // aa is one pixel here.
                float mask=Mathf.Clamp01(.5f-d/aa);
                // The same edge pushed out by .08, about 2.5 pixels, capped at .7 alpha.
                float halo=Mathf.Clamp01(.5f-(d-.08f)/aa)*.7f;
                float a=Mathf.Max(mask,halo);
                // The shape's inside takes the colour and the halo ring stays black. The a>0 check
                // avoids dividing by zero.
                Color c=a>0 ? Color.Lerp(Color.black,colour(ux,uy),mask/a) : Color.clear;
                c.a=a;
                pixels[y*Size+x]=c;
            }
            tex.SetPixels(pixels);
            // No mipmaps. The CPU copy is released, so the pixels can't be read back afterwards.
            tex.Apply(false,true);
            var sprite=Sprite.Create(tex,new Rect(0,0,Size,Size),new Vector2(.5f,.5f),100);
            sprite.name=name;
            return sprite;
        }

        static float AnchorShape(float x, float y)
        {
            float ring=Mathf.Abs(Length(x,y-.66f)-.13f)-.055f;
            float shank=Box(x,y+.02f,.06f,.56f);
            float stock=Box(x,y-.36f,.33f,.055f);
            float crown=Mathf.Abs(Length(x,y+.05f)-.55f)-.06f;
            // Keep only the lower half of the crown and the two curled arms.
            crown=Mathf.Max(crown,y+.2f);
            float arms=Mathf.Min(Triangle(x,y,new Vector2(.68f,.02f),new Vector2(.40f,-.16f),new Vector2(.64f,-.36f)),
                                 Triangle(x,y,new Vector2(-.68f,.02f),new Vector2(-.64f,-.36f),new Vector2(-.40f,-.16f)));
            return Mathf.Min(Mathf.Min(ring,shank),Mathf.Min(stock,Mathf.Min(crown,arms)));
        }

        static float WavesShape(float x, float y)
        {
            // Three parallel roller tops, staggered so the crests interleave.
            float d=float.MaxValue;
            for(int i=0;i<3;i++) {
                // Crest centres at y=.48, 0 and -.48.
                float offset=.48f-i*.48f;
                // Offset every other crest so they interleave.
                float phase=i==1?1.6f:0;
                d=Mathf.Min(d,Wave(x,y-offset,phase));
            }
            return d;
        }
        // Sine crest y = A·sin(kx+phase) over |x|<=.75 with round ends.
        // Distance approximated by dividing the vertical gap by the slope.
        static float Wave(float x, float y, float phase)
        {
            float k=7.5f, a=.11f;
            float cx=Mathf.Clamp(x,-.75f,.75f), cy=a*Mathf.Sin(k*cx+phase), tx=k*Mathf.Cos(k*cx+phase)*a;
            // Beyond the ends, the horizontal overshoot gives round caps.
            float along=Mathf.Abs(x)>.75f ? Mathf.Abs(x)-.75f : 0f;
            // The slope peaks at k·a=.825.
            float across=(y-cy)/Mathf.Sqrt(1+tx*tx);
            return Length(along,across)-.085f;
        }

        static float Length(float x,float y)=>Mathf.Sqrt(x*x+y*y);
        static float Box(float x,float y,float hx,float hy) {
            float qx=Mathf.Abs(x)-hx, qy=Mathf.Abs(y)-hy;
            // Negative inside, zero on the edge.
            return Length(Mathf.Max(qx,0),Mathf.Max(qy,0))+Mathf.Min(Mathf.Max(qx,qy),0);
        }
        static float Triangle(float x,float y,Vector2 p0,Vector2 p1,Vector2 p2) {
            var p=new Vector2(x,y);
            var e0=p1-p0; var e1=p2-p1; var e2=p0-p2;
            var v0=p-p0; var v1=p-p1; var v2=p-p2;
            // Vertices must be distinct, since a zero-length edge divides by zero.
            var q0=v0-e0*Mathf.Clamp01(Vector2.Dot(v0,e0)/Vector2.Dot(e0,e0));
            var q1=v1-e1*Mathf.Clamp01(Vector2.Dot(v1,e1)/Vector2.Dot(e1,e1));
            var q2=v2-e2*Mathf.Clamp01(Vector2.Dot(v2,e2)/Vector2.Dot(e2,e2));
            // The winding sign lets either vertex order work. The two arms pass theirs in opposite
            // orders.
            float s=Mathf.Sign(e0.x*e2.y-e0.y*e2.x);
            float d=Mathf.Min(Vector2.Dot(q0,q0),Mathf.Min(Vector2.Dot(q1,q1),Vector2.Dot(q2,q2)));
            float side=Mathf.Min(s*(v0.x*e0.y-v0.y*e0.x),Mathf.Min(s*(v1.x*e1.y-v1.y*e1.x),s*(v2.x*e2.y-v2.y*e2.x)));
            return -Mathf.Sqrt(d)*Mathf.Sign(side);
        }
    }
}
