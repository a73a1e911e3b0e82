/*
 * Text helpers for numeric settings: invariant formatting, range-checked parsing, and rounding to
 * whole numbers within bounds.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace DevourControl;

internal static class NumberInput
{
    internal static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only digits and a decimal point are accepted, so signs, spaces and exponents fail; the
    /// result must be finite and within min..max inclusive.
    /// </summary>
    internal static bool TryParse(string text, float min, float max, out float value) =>
        float.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) &&
        float.IsFinite(value) && value >= min && value <= max;

    /// <summary>
    /// MathF.Round rounds halves to even, so 2.5 becomes 2 before clamping.
    /// </summary>
    internal static float Snap(float value, float min, float max) =>
        Math.Clamp(MathF.Round(value), min, max);
}
