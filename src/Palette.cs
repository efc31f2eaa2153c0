/*
 * A fixed table of eight HUD colors picked by index, returned either as a Unity Color or as an
 * HTML hex string.
 */
namespace GardeRio
{
    /// <summary>The colors a group can wear in the HUD.</summary>
    internal static class Palette
    {
        internal static readonly UnityEngine.Color[] Colors = new UnityEngine.Color[]
        {
            UnityEngine.Color.white,
            new UnityEngine.Color(1.00f, 0.82f, 0.32f),
            new UnityEngine.Color(0.95f, 0.30f, 0.25f),
            new UnityEngine.Color(1.00f, 0.60f, 0.20f),
            new UnityEngine.Color(0.45f, 0.90f, 0.45f),
            new UnityEngine.Color(0.35f, 0.90f, 0.95f),
            new UnityEngine.Color(0.45f, 0.60f, 1.00f),
            new UnityEngine.Color(0.80f, 0.50f, 1.00f)
        };

        internal static UnityEngine.Color Of(int index)
        {
            // An out-of-range index is clamped rather than rejected: -3 gives white at index 0,
            // and 12 gives the last color at index 7.
            return Colors[UnityEngine.Mathf.Clamp(index, 0, Colors.Length - 1)];
        }

        internal static string Hex(int index)
        {
            // ToHtmlStringRGB leaves out alpha, so index 0 (white) gives "#FFFFFF".
            return "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(Of(index));
        }
    }
}
