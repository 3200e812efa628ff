/*
 * Turns per-frame spectral data into colored SkiaSharp bitmaps, with one column per FFT frame and
 * one row per pixel of height, and low frequencies at the bottom. Each dB value is placed in the
 * range DbFloor..DbCeiling and looked up in a 512-entry palette built for the current scheme.
 * Changing the floor, ceiling or scheme rebuilds what depends on it and disposes every cached
 * tile. RenderFull takes values that are already in dB, while RenderTile and RenderBassFrame take
 * linear magnitudes and convert them with 20·log10. Finished bitmaps can be copied into an
 * Avalonia WriteableBitmap for display.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SkiaSharp;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace elvezo.Services;

public class SpectrogramRenderer : IDisposable
{
    private int _fftSize;
    private int _frequencyBins;
    private readonly int _paletteSize = 512;
    private float _dbFloor = -120f;
    private float _dbCeiling = 0f;
    private ColorScheme _scheme = ColorScheme.Magma;
    /// <summary>
    /// Filled in place by RebuildPalette; DbToColor indexes it from 0 to _paletteSize - 1.
    /// </summary>
    private readonly SKColor[] _colorPalette;
    /// <summary>
    /// Keyed by tile index and owns its bitmaps, which are disposed on eviction or invalidation, so
    /// a bitmap returned by RenderTile can be disposed later by this class.
    /// </summary>
    private readonly ConcurrentDictionary<int, SKBitmap> _tileCache = new();
    private readonly int _maxCachedTiles = 50;
    private const int TileWidthPixels = 512;

    public enum ColorScheme
    {
        Magma,
        Viridis,
        Grayscale,
        Thermal,
        GreenFire
    }

    public float DbFloor
    {
        get => _dbFloor;
        // Cached tiles are dropped because their colors depend on the dB range; bitmaps already
        // returned by RenderFull are not redrawn.
        set { _dbFloor = value; InvalidateCache(); }
    }

    public float DbCeiling
    {
        get => _dbCeiling;
        set { _dbCeiling = value; InvalidateCache(); }
    }

    public ColorScheme Scheme
    {
        get => _scheme;
        // The palette is rebuilt first, then every cached tile is dropped because its pixels were
        // colored with the old palette.
        set { _scheme = value; RebuildPalette(); InvalidateCache(); }
    }

    public SpectrogramRenderer(int fftSize = 4096)
    {
        _fftSize = fftSize;
        // A real FFT of N samples yields N/2 + 1 bins, so the default 4096 gives 2049.
        _frequencyBins = fftSize / 2 + 1;
        _colorPalette = new SKColor[_paletteSize];
        RebuildPalette();
    }

    private void RebuildPalette()
    {
        for (int i = 0; i < _paletteSize; i++)
        {
            // t runs from 0 at entry 0 to exactly 1 at entry 511, so both ends of each gradient
            // are reached.
            float t = (float)i / (_paletteSize - 1);
            _colorPalette[i] = _scheme switch
            {
                ColorScheme.Magma => MagmaColor(t),
                ColorScheme.Viridis => ViridisColor(t),
                ColorScheme.Grayscale => GrayscaleColor(t),
                ColorScheme.Thermal => ThermalColor(t),
                ColorScheme.GreenFire => GreenFireColor(t),
                _ => MagmaColor(t)
            };
        }
    }

    /// <summary>
    /// Piecewise-linear ramp in four quarter segments, where u rescales t to 0..1 within its
    /// segment. For example, t = 0.375 gives u = 0.5 in the second segment and so the color (150,
    /// 40, 100).
    /// </summary>
    private static SKColor MagmaColor(float t)
    {
        if (t < 0.25f)
        {
            float u = t / 0.25f;
            return new SKColor((byte)(u * 80), (byte)(u * 20), (byte)(u * 120));
        }
        if (t < 0.5f)
        {
            float u = (t - 0.25f) / 0.25f;
            return new SKColor((byte)(80 + u * 140), (byte)(20 + u * 40), (byte)(120 - u * 40));
        }
        if (t < 0.75f)
        {
            float u = (t - 0.5f) / 0.25f;
            return new SKColor((byte)(220 + u * 35), (byte)(60 + u * 140), (byte)(80 - u * 60));
        }
        {
            float u = (t - 0.75f) / 0.25f;
            return new SKColor(255, (byte)(200 + u * 55), (byte)(20 + u * 200));
        }
    }

    /// <summary>
    /// Red and green rise linearly, while blue follows t(1-t) and peaks in the middle: t = 0.5
    /// gives blue 84 + 169·0.25 ≈ 126.
    /// </summary>
    private static SKColor ViridisColor(float t)
    {
        return new SKColor(
            (byte)(68 + t * 187),
            (byte)(1 + t * 205),
            (byte)(84 + t * 169 * (1 - t))
        );
    }

    private static SKColor GrayscaleColor(float t)
    {
        byte v = (byte)(t * 255);
        return new SKColor(v, v, v);
    }

    /// <summary>
    /// Three segments: blue rises, then fades as red rises, then green and half-strength blue
    /// climb. The last segment spans 0.34 so that u reaches 1 at t = 1.
    /// </summary>
    private static SKColor ThermalColor(float t)
    {
        if (t < 0.33f)
        {
            float u = t / 0.33f;
            return new SKColor(0, 0, (byte)(u * 255));
        }
        if (t < 0.66f)
        {
            float u = (t - 0.33f) / 0.33f;
            return new SKColor((byte)(u * 255), 0, (byte)(255 - u * 255));
        }
        {
            float u = (t - 0.66f) / 0.34f;
            return new SKColor(255, (byte)(u * 255), (byte)(u * 128));
        }
    }

    /// <summary>
    /// Green ramps to 200 over the lower half, then red, blue and the rest of green rise together
    /// to (255, 255, 200) at t = 1.
    /// </summary>
    private static SKColor GreenFireColor(float t)
    {
        if (t < 0.5f)
        {
            float u = t / 0.5f;
            return new SKColor(0, (byte)(u * 200), 0);
        }
        {
            float u = (t - 0.5f) / 0.5f;
            return new SKColor((byte)(u * 255), (byte)(200 + u * 55), (byte)(u * 200));
        }
    }

    /// <summary>
    /// Renders the full spectrogram on CPU into an SKBitmap.
    /// </summary>
    public unsafe SKBitmap RenderFull(float[][] magnitudeDb, int height)
    {
        // Width is the number of frames. Each row y samples the bin at fraction (1 - y/height) of
        // the frame's range, so row 0 shows the highest bin. For example, height 100 with 2049
        // bins maps row 50 to bin 1024.
        int width = magnitudeDb.Length;
        var bitmap = new SKBitmap(width, height, isOpaque: false);
        var pixels = bitmap.GetPixels();

        unsafe
        {
            // Packed colors are written straight into the bitmap's pixel memory in row-major
            // order, y·width + x.
            uint* pixelPtr = (uint*)pixels.ToPointer();

            for (int x = 0; x < width; x++)
            {
                float[] frame = magnitudeDb[x];
                for (int y = 0; y < height; y++)
                {
                    int binIndex = (int)((1.0f - (float)y / height) * (frame.Length - 1));
                    binIndex = Math.Clamp(binIndex, 0, frame.Length - 1);
                    float db = frame[binIndex];
                    SKColor color = DbToColor(db);
                    pixelPtr[y * width + x] = (uint)color;
                }
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Renders a tile of the spectrogram, at most 512px wide.
    /// </summary>
    public SKBitmap RenderTile(float[][] fftFrames, int height, int tileIndex)
    {
        // On a cache hit the tile is returned as stored, and the frames and height passed in are
        // ignored.
        if (_tileCache.TryGetValue(tileIndex, out var cached))
        {
            return cached;
        }

        // Only the first 512 frames of the passed array are drawn; any frames beyond that are
        // ignored.
        int tileWidth = Math.Min(fftFrames.Length, TileWidthPixels);
        var bitmap = new SKBitmap(tileWidth, height, isOpaque: false);

        using (var canvas = new SKCanvas(bitmap))
        {
            // The black background shows through in columns whose frame is null.
            canvas.Clear(SKColors.Black);

            for (int x = 0; x < tileWidth; x++)
            {
                if (x >= fftFrames.Length) break;
                float[] frame = fftFrames[x];
                if (frame == null) continue;

                for (int y = 0; y < height; y++)
                {
                    int binIndex = (int)((1.0f - (float)y / height) * (frame.Length - 1));
                    binIndex = Math.Clamp(binIndex, 0, frame.Length - 1);
                    float magnitude = frame[binIndex];
                    // Converts linear magnitude to dB. Zero or negative magnitudes have no
                    // logarithm and take the floor color. For example, 0.01 gives -40 dB.
                    float db = magnitude > 0 ? 20f * MathF.Log10(magnitude) : _dbFloor;
                    SKColor color = DbToColor(db);

                    using var paint = new SKPaint { Color = color };
                    canvas.DrawPoint(x, y, paint);
                }
            }
        }

        // The bitmap is stored in the cache before it is returned, so the cache and the caller
        // share the same instance.
        CacheTile(tileIndex, bitmap);
        return bitmap;
    }

    /// <summary>
    /// Writes a single FFT frame column into an existing SKBitmap.
    /// </summary>
    public void RenderBassFrame(float[] bassFFtData, int frameIndex, SKBitmap targetBitmap, int height)
    {
        // An out-of-range column is ignored rather than thrown on.
        if (frameIndex < 0 || frameIndex >= targetBitmap.Width)
            return;

        int binCount = bassFFtData.Length;

        // Rows stop at the smaller of the requested height and the bitmap's height, but bins are
        // still spread over the requested height.
        for (int y = 0; y < height && y < targetBitmap.Height; y++)
        {
            int binIndex = (int)((1.0f - (float)y / height) * (binCount - 1));
            binIndex = Math.Clamp(binIndex, 0, binCount - 1);
            float magnitude = bassFFtData[binIndex];
            float db = magnitude > 0 ? 20f * MathF.Log10(magnitude) : _dbFloor;
            SKColor color = DbToColor(db);
            targetBitmap.SetPixel(frameIndex, y, color);
        }
    }

    /// <summary>
    /// Normalizes db to 0..1 within floor..ceiling, clamps it, and scales it to a palette index.
    /// With the defaults of -120 and 0, -60 dB gives 0.5 × 511, which truncates to 255.
    /// </summary>
    private SKColor DbToColor(float db)
    {
        int paletteIndex = (int)(System.Math.Clamp((db - _dbFloor) / (_dbCeiling - _dbFloor), 0f, 1f) * (_paletteSize - 1));
        return _colorPalette[paletteIndex];
    }

    /// <summary>
    /// Adds or replaces the tile. Once more than 50 tiles are held, it disposes and removes every
    /// tile whose index is more than 25 away from the one just added.
    /// </summary>
    private void CacheTile(int tileIndex, SKBitmap bitmap)
    {
        _tileCache[tileIndex] = bitmap;

        // Evict old tiles if cache exceeds max
        if (_tileCache.Count > _maxCachedTiles)
        {
            foreach (var key in _tileCache.Keys)
            {
                if (System.Math.Abs(key - tileIndex) > _maxCachedTiles / 2)
                {
                    if (_tileCache.TryRemove(key, out var old))
                        old.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Converts an SKBitmap to an Avalonia WriteableBitmap for display.
    /// </summary>
    public static unsafe WriteableBitmap ToAvaloniaBitmap(SKBitmap skBitmap)
    {
        var writeableBitmap = new WriteableBitmap(
            new PixelSize(skBitmap.Width, skBitmap.Height),
            new Avalonia.Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);

        using (var fb = writeableBitmap.Lock())
        {
            var skPixels = skBitmap.GetPixels();
            // Copies the smaller of the two row strides times the row count as one contiguous
            // block.
            int bytesToCopy = System.Math.Min(fb.RowBytes, skBitmap.RowBytes) * skBitmap.Height;
            System.Buffer.MemoryCopy(skPixels.ToPointer(), fb.Address.ToPointer(), fb.RowBytes * skBitmap.Height, bytesToCopy);
        }

        return writeableBitmap;
    }

    /// <summary>
    /// Each cached bitmap is disposed before the clear, so bitmaps previously handed out by
    /// RenderTile become unusable.
    /// </summary>
    public void InvalidateCache()
    {
        foreach (var kvp in _tileCache)
        {
            kvp.Value.Dispose();
        }
        _tileCache.Clear();
    }

    public void Dispose()
    {
        InvalidateCache();
    }
}
