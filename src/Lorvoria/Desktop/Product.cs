/*
 * Product-wide constants shared by the windows: the dark background painted before the page draws.
 */
using System.Drawing;

namespace Lorvoria.Desktop;

internal static class Product
{
    public static readonly Color DarkBackground = Color.FromArgb(17, 20, 27);
}
