/*
 * Adjusts a paint color with an RGB offset and then an HSB shift, scale and bias, returning either
 * an HSB CarPaintColor or an RGB Color.
 */
using UnityEngine;
using System;

namespace CarModelSystem {
    [Serializable]
    public struct ColorModifier {
        /// <summary>
        /// Each channel maps 0..1 to an offset of -1..+1, so 0.5 leaves the channel unchanged and
        /// 0.75 adds 0.5 before clamping to 0..1.
        /// </summary>
        public Color addMinusColor;

        public float hueShift;
        public float saturationMultiplier;
        public float saturationBias;

        public float brightnessMultiplier;
        public float brightnessBias;

        public float alphaMultiplier;
        public float alphaBias;

        public CarPaintColor ModifyColor(CarPaintColor color) {
            var rgbColor0 = color.ToColor();

            var rgbColor1 = new Color(
            Mathf.Clamp01(rgbColor0.r + (addMinusColor.r * 2 - 1)),
            Mathf.Clamp01(rgbColor0.g + (addMinusColor.g * 2 - 1)),
            Mathf.Clamp01(rgbColor0.b + (addMinusColor.b * 2 - 1)),
            1
             );

            CarPaintColor hsbColor1 = CarPaintColor.FromColor(rgbColor1);

            // keep the previous hue and saturation when the modified color has none.
            if (hsbColor1.h == 0 && color.h != 0) {
                hsbColor1.h = color.h;
            }
            if (hsbColor1.s == 0 && color.s != 0) {
                hsbColor1.s = color.s;
            }

            // Hue wraps, so 0.9 + 0.2 gives 0.1; saturation and brightness are not clamped. The a
            // field starts from the input's RGB mean, e.g. (0.3 + 0.6 + 0.9) × 0.3333 ≈ 0.6, then
            // is scaled and biased.
            return new CarPaintColor {
                h = Mathf.Repeat(hsbColor1.h + hueShift, 1),
                s = hsbColor1.s * saturationMultiplier + saturationBias,
                b = hsbColor1.b * brightnessMultiplier + brightnessBias,
                a = (rgbColor0.r + rgbColor0.g + rgbColor0.b) * 0.3333f * alphaMultiplier + alphaBias
            };
        }

        /// <summary>
        /// Runs the same steps but does not restore the old hue and saturation for grey results,
        /// then converts back to RGB.
        /// </summary>
        public Color ModifyColorRGB(Color rgbColor) {
            var rgbColor1 = new Color(
            Mathf.Clamp01(rgbColor.r + (addMinusColor.r * 2 - 1)),
            Mathf.Clamp01(rgbColor.g + (addMinusColor.g * 2 - 1)),
            Mathf.Clamp01(rgbColor.b + (addMinusColor.b * 2 - 1)),
            1);

            CarPaintColor hsbColor1 = CarPaintColor.FromColor(rgbColor1);

            CarPaintColor hsbColor2 =
            new CarPaintColor {
                h = Mathf.Repeat(hsbColor1.h + hueShift, 1),
                s = hsbColor1.s * saturationMultiplier + saturationBias,
                b = hsbColor1.b * brightnessMultiplier + brightnessBias,
                a = (rgbColor.r + rgbColor.g + rgbColor.b) * 0.3333f * alphaMultiplier + alphaBias
            };

            Color resultColor = hsbColor2.ToColor();
            // The result keeps the input's alpha instead of the computed a.
            resultColor.a = rgbColor.a;

            return resultColor;
        }

    }

}
