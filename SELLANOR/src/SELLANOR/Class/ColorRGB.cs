/*
 * Converts colors between RGB bytes and the HSV and HSL models, using three small mutable value
 * types. RGB channels are 0–255. HSV holds hue in degrees from 0 to under 360, with saturation and
 * value from 0 to 1. HSL stores hue as whole degrees in an int, with saturation and lightness as
 * floats from 0 to 1. The conversions are static and keep no state, and HSLToRGB calls the private
 * HueToRGB once for each channel.
 */
using System;

namespace SELLANOR.Class
{
    public class ColorRGB
    {
        public struct RGB //RGB 格式
        {
            private byte _r;
            private byte _g;
            private byte _b;

            public RGB(byte r, byte g, byte b)
            {
                this._r = r;
                this._g = g;
                this._b = b;
            }

            /// <summary>
            /// A separate overload that compares the fields; object.Equals is not overridden, so
            /// boxed comparisons do not use it.
            /// </summary>
            public bool Equals(RGB rgb)
            {
                return (R == rgb.R) && (G == rgb.G) && (B == rgb.B);
            }

            public byte R
            {
                get { return _r; }
                set { _r = value; }
            }
            public byte G
            {
                get { return _g; }
                set { _g = value; }
            }
            public byte B
            {
                get { return _b; }
                set { _b = value; }
            }
        }

        public struct HSL //HSL 格式
        {
            private int _h;
            private float _s;
            private float _l;

            public HSL(int h, float s, float l)
            {
                this._h = h;
                this._s = s;
                this._l = l;
            }

            /// <summary>
            /// Compares the floats exactly, so results from different arithmetic paths that differ
            /// in the last bit count as unequal.
            /// </summary>
            public bool Equals(HSL hsl)
            {
                return (H == hsl.H) && (S == hsl.S) && (L == hsl.L);
            }

            public int H
            {
                get { return _h; }
                set { _h = value; }
            }
            public float S
            {
                get { return _s; }
                set { _s = value; }
            }
            public float L
            {
                get { return _l; }
                set { _l = value; }
            }
        }

        public struct HSV //HSV 格式
        {
            private double _h;
            private double _s;
            private double _v;

            public HSV(double h, double s, double v)
            {
                this._h = h;
                this._s = s;
                this._v = v;
            }

            public bool Equals(HSV hsv)
            {
                return (H == hsv.H) && (S == hsv.S) && (V == hsv.V);
            }


            public double H
            {
                get { return _h; }
                set { _h = value; }
            }
            public double S
            {
                get { return _s; }
                set { _s = value; }
            }
            public double V
            {
                get { return _v; }
                set { _v = value; }
            }
        }

        /// <summary>
        /// V is the largest channel and S is the spread relative to it. H picks the sector of the
        /// largest channel (R at 0, G at 2, B at 4, each unit 60°) and adds an offset from the
        /// other two channels.
        /// </summary>
        public static HSV RGBToHSV(RGB rgb) //RGB 轉換爲 HSV
        {
            double temp_Min = 0;
            double temp_delta;
            double temp_Max = Math.Max(Math.Max(rgb.R, rgb.G), rgb.B);
            temp_Min = Math.Min(Math.Min(rgb.R, rgb.G), rgb.B);
            temp_delta = temp_Max - temp_Min;

            double temp_S = 0;
            double temp_H = 0;
            double temp_V = temp_Max;

            // Black gives S 0, and S 0 also sets H to 0 below, which avoids dividing by a zero
            // delta for any gray.
            if (temp_Max == 0) //R,G and B 都为0
            {
                temp_S = 0;
            }
            else
            {
                temp_S = temp_delta / temp_Max;
            }

            if (temp_S == 0)
            {
                temp_H = 0;
            }
            else
            {
                // When two channels tie for the maximum, R is tested first and then G, so ties
                // resolve in that order.
                if (rgb.R == temp_Max)
                {
                    temp_H = (rgb.G - rgb.B) / temp_delta;
                }
                else if (rgb.G == temp_Max)
                {
                    temp_H = 2 + (rgb.B - rgb.R) / temp_delta;
                }
                else if (rgb.B == temp_Max)
                {
                    temp_H = 4 + (rgb.R - rgb.G) / temp_delta;
                }
                // Example: RGB(255,128,0) has max 255 and delta 255 with R largest, so (128-0)/255
                // ≈ 0.502, times 60 gives about 30.1°, with S 1 and V 1.
                temp_H *= 60;
                // Negative hues come from R being largest with B above G; RGB(255,0,128) gives
                // -30.1, which wraps to 329.9.
                if (temp_H < 0)
                {
                    temp_H += 360;
                }
            }

            // V is kept on 0–255 during the math and scaled to 0–1 only here; S is already a
            // ratio.
            return new HSV(temp_H, temp_S, temp_V / 255.0);
        }
        /// <summary>
        /// Works on channels scaled to 0–1. L is the midpoint of max and min, and S is the spread
        /// divided by the range available on L's side of 0.5. H is found as a fraction of a turn
        /// and turned into degrees at the end.
        /// </summary>
        public static HSL RGBToHSL(RGB rgb) //RGB 轉換爲 HSL
        {
            HSL hsl = new HSL();
            float r = rgb.R / 255.0f;
            float g = rgb.G / 255.0f;
            float b = rgb.B / 255.0f;
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);
            float delta = max - min;
            //L 的計算
            hsl.L = (max + min) / 2;
            if (delta == 0) // R=G=B
            {
                hsl.H = 0;
                hsl.S = 0;
            }
            else
            {
                //S 的計算
                hsl.S = ((hsl.L <= 0.5) ? (delta / (max + min)) : (delta / (2 - max - min)));
                // H 的計算
                float h = ((r == max) ? ((g - b) / 6 / delta) : ((g == max) ? (1.0f / 3 + (b - r) / 6 / delta) : (2.0f / 3 + (r - g) / 6 / delta)));
                // The red branch gives a negative fraction when B exceeds G; adding 1 wraps it
                // into 0–1.
                if (h < 0)
                    h += 1;
                if (h > 1)
                    h -= 1;

                // The cast truncates, so a hue of 30.9° is stored as 30.
                hsl.H = (int)(h * 360);
            }
            return hsl;
        }
        /// <summary>
        /// var_2 is the upper and var_1 the lower channel intensity for the given S and L. Each
        /// channel samples HueToRGB at the hue shifted by +1/3, 0 and -1/3 of a turn.
        /// </summary>
        public static RGB HSLToRGB(HSL hsl) //HSL 轉換爲 RGB
        {
            byte R = 0;
            byte G = 0;
            byte B = 0;

            if (hsl.S == 0)
            {
                // For grays each channel equals the lightness, and the byte cast truncates, so L
                // 0.5 gives 127.
                R = G = B = (byte)(hsl.L * 255.0f);
            }
            else
            {
                float rh = 0.0f, rl = 0.0f, rs = 0.0f;
                float var_1 = 0.0f, var_2 = 0.0f;
                rh = (float)hsl.H / 360;
                rs = hsl.S;
                rl = hsl.L;

                // Example: L 0.5 and S 1 give var_2 = 1.5 - 0.5 = 1 and var_1 = 0; at H 0, red
                // samples 1/3 and gets v2, giving 255, while green samples 0 and gets v1, giving
                // 0.
                var_2 = ((rl < 0.5) ? (rl * (1 + rs)) : ((rl + rs) - (rl * rs)));
                var_1 = 2 * rl - var_2;

                R = (byte)(255 * HueToRGB(var_1, var_2, rh + (1.0f / 3.0f)));
                G = (byte)(255 * HueToRGB(var_1, var_2, rh));
                B = (byte)(255 * HueToRGB(var_1, var_2, rh - (1.0f / 3.0f)));
            }

            return new RGB(R, G, B);
        }
        /// <summary>
        /// Piecewise-linear ramp over one hue turn: it rises from v1 to v2 in the first sixth,
        /// holds v2 until one half, falls back to v1 by two thirds, then stays at v1. vH is first
        /// wrapped once into 0–1, which covers the ±1/3 shifts from HSLToRGB.
        /// </summary>
        static float HueToRGB(float v1, float v2, float vH)
        {
            if (vH < 0)
            {
                vH += 1;
            }

            if (vH > 1)
            {
                vH -= 1;
            }

            if ((6 * vH) < 1)
            {
                return (float)(v1 + (v2 - v1) * 6 * vH);
            }

            if ((2 * vH) < 1)
            {
                return v2;
            }

            if ((3 * vH) < 2)
            {
                return (float)(v1 + (v2 - v1) * ((2.0f / 3) - vH) * 6);
            }

            return v1;
        }

        /// <summary>
        /// Expects H in degrees and S and V in 0–1. The hue is split into six 60° sectors, with i
        /// as the sector and f as the position within it; a, b and c are the three mixed
        /// intensities each sector assigns to the channels.
        /// </summary>
        public static RGB HSVToRGB(HSV hsv) //HSV 轉換爲 RGB
        {
            double R = 0;
            double G = 0;
            double B = 0;

            if (hsv.S == 0)
            {
                R = hsv.V;
                G = hsv.V;
                B = hsv.V;
            }
            else
            {
                // 360° means 0°. Without this step, 360/60 = 6 would fall to the default case with
                // f 0, where B = b = V, giving magenta instead of red.
                if (hsv.H == 360)
                {
                    hsv.H = 0;
                }
                else
                {
                    hsv.H = hsv.H / 60;
                }

                // Example: H 90, S 1, V 1 becomes 1.5, so i = 1 and f = 0.5; then a = 0 and b =
                // 0.5, giving R 0.5, G 1, B 0, which is (127, 255, 0).
                int i = (int)Math.Truncate(hsv.H);
                double f = hsv.H - i;

                double a = hsv.V * (1 - hsv.S);
                double b = hsv.V * (1 - hsv.S * f);
                double c = hsv.V * (1 - hsv.S * (1 - f));

                switch (i)
                {
                    case 0:
                        R = hsv.V;
                        G = c;
                        B = a;
                        break;
                    case 1:
                        R = b;
                        G = hsv.V;
                        B = a;
                        break;
                    case 2:
                        R = a;
                        G = hsv.V;
                        B = c;
                        break;
                    case 3:
                        R = a;
                        G = b;
                        B = hsv.V;
                        break;
                    case 4:
                        R = c;
                        G = a;
                        B = hsv.V;
                        break;
                    // The default case covers sector 5, from 300° up to 360°.
                    default:
                        R = hsv.V;
                        G = a;
                        B = b;
                        break;
                }
            }
            // Scales the 0–1 results to bytes by truncation, so 0.5 becomes 127.
            return new RGB((byte)(R * 255.0), (byte)(G * 255.0), (byte)(B * 255.0));
        }
    }
}
