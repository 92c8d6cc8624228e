using UnityEngine;

/// <summary>
/// Resamples textures on the CPU with bilinear filtering.
/// </summary>
public static class TextureScaler {

    /// <summary>
    /// Resizes the texture in place to width x height.
    /// </summary>
    public static void scale(Texture2D tex, int width, int height) {
        Color[] pixels = Resample(tex, new Rect(0, 0, tex.width, tex.height), width, height);
        tex.Resize(width, height);
        tex.SetPixels(pixels);
        tex.Apply();
    }

    /// <summary>
    /// A new width x height texture from the centre of src, cropped to the target's aspect ratio
    /// first so the picture is not stretched.
    /// </summary>
    public static Texture2D CropAndScale(Texture2D src, int width, int height) {
        float cropW = src.width, cropH = src.height;
        if (src.width * height > src.height * width) {
            cropW = (float)src.height * width / height;
        } else {
            cropH = (float)src.width * height / width;
        }
        Rect crop = new Rect((src.width - cropW) / 2f, (src.height - cropH) / 2f, cropW, cropH);
        Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false);
        result.SetPixels(Resample(src, crop, width, height));
        result.Apply();
        return result;
    }

    // Bilinear samples of the source area at the centre of each target pixel, clamped at the edges.
    static Color[] Resample(Texture2D src, Rect area, int width, int height) {
        Color[] from = src.GetPixels();
        int sw = src.width, sh = src.height;
        Color[] result = new Color[width * height];
        for (int y = 0; y < height; y++) {
            float fy = Mathf.Clamp(area.y + (y + 0.5f) * area.height / height - 0.5f, 0, sh - 1);
            int y0 = (int)fy, y1 = Mathf.Min(y0 + 1, sh - 1);
            for (int x = 0; x < width; x++) {
                float fx = Mathf.Clamp(area.x + (x + 0.5f) * area.width / width - 0.5f, 0, sw - 1);
                int x0 = (int)fx, x1 = Mathf.Min(x0 + 1, sw - 1);
                Color bottom = Color.Lerp(from[y0 * sw + x0], from[y0 * sw + x1], fx - x0);
                Color top = Color.Lerp(from[y1 * sw + x0], from[y1 * sw + x1], fx - x0);
                result[y * width + x] = Color.Lerp(bottom, top, fy - y0);
            }
        }
        return result;
    }
}
