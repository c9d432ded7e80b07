using UnityEngine;

namespace DradeNor.Minimap;

/// <summary>
/// Sprite makers shared by the minimap views. Each call builds a new texture, drawn in white-able
/// colours so the Image colour can tint it.
/// </summary>
public static class MinimapUtils
{
    /// <summary>
    /// A rounded rectangle with a one-pixel soft edge. The sprite border equals the radius, so an
    /// Image of type Sliced keeps the corners at any size. The outer <paramref name="border"/>
    /// pixels are drawn at full alpha as an outline.
    /// </summary>
    public static Sprite CreateRoundedRectSprite(int width, int height, float radius, Color color, int border = 0)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Distance inside the shape: to the nearest edge along the straight sides, and to
                // the corner circle inside the corner squares.
                float dx = Mathf.Max(radius - x, x - (width - 1 - radius), 0f);
                float dy = Mathf.Max(radius - y, y - (height - 1 - radius), 0f);
                float inside = (dx > 0f && dy > 0f)
                    ? radius - Mathf.Sqrt(dx * dx + dy * dy)
                    : Mathf.Min(Mathf.Min(x, width - 1 - x), Mathf.Min(y, height - 1 - y)) + 0.5f;
                float edgeAlpha = Mathf.Clamp01(inside + 0.5f);
                float alpha = inside < border ? 1f : color.a;
                texture.SetPixel(x, y, new Color(color.r, color.g, color.b, alpha * edgeAlpha));
            }
        }

        texture.Apply();
        float b = Mathf.Min(Mathf.Ceil(radius), Mathf.Min(width, height) / 2f);
        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
    }

    /// <summary>
    /// A disc <paramref name="padding"/> pixels inside the texture edge. Curviness 1 is a flat disc;
    /// higher values fade the alpha from the centre outward ((1 - d/r)^(curviness - 1)), which the
    /// glows use. Smooth softens the rim over one pixel.
    /// </summary>
    public static Sprite CreateCircleSprite(int size, Color color, int padding, int curviness, bool smooth)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        float radius = size * 0.5f - padding;
        Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), center);
                float rim = smooth ? Mathf.Clamp01(radius - d + 0.5f) : (d <= radius ? 1f : 0f);
                float falloff = Mathf.Pow(Mathf.Clamp01(1f - d / radius), curviness - 1);
                texture.SetPixel(x, y, new Color(color.r, color.g, color.b, color.a * rim * falloff));
            }
        }

        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }
}

/// <summary>
/// Turns world positions into minimap pixels. The map is north-up: world X goes right and world Z
/// goes up, both multiplied by the map scale and the zoom.
/// </summary>
public static class MinimapCoordinateSystem
{
    public static Vector2 WorldToMapSpace(Vector3 worldPos, float worldScale, float zoom)
    {
        return new Vector2(worldPos.x * worldScale * zoom, worldPos.z * worldScale * zoom);
    }
}
