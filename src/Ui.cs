/*
 * Keeps one shared scale factor that turns design-size pixel values into scaled ones, and caches
 * fonts by their scaled size; a change of scale empties that cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace QuaneRa;

internal static class Ui
{
    public const int DesignWidth = 1280;
    public const int DesignHeight = 720;

    public static float Scale { get; private set; } = 1f;

    private static readonly Dictionary<int, Font> fonts = new();

    public static int S(float value) => (int)MathF.Round(value * Scale);
    public static float F(float value) => value * Scale;

    public static bool SetScale(float value)
    {
        value = Math.Max(0.35f, value);
        if (MathF.Abs(value - Scale) < 0.0005f) return false;
        Scale = value;
        fonts.Clear();
        return true;
    }

    public static Font Font(float px)
    {
        // The key is the scaled size in quarter pixels: 12px at scale 1.5 gives 72, so an 18px
        // font, and any key below 16 is raised to a 4px font.
        int key = (int)MathF.Round(px * Scale * 4f);
        if (!fonts.TryGetValue(key, out var font)) fonts[key] = font = Fonts.GrenzePixels(Math.Max(16, key) / 4f);
        return font;
    }
}
