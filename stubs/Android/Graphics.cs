// Stand-in for Android's graphics (Android.Graphics, Android.Graphics.Drawables) on SkiaSharp.
using System;
using System.IO;
using Android.App;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public readonly int Value;
        public Color(int argb) { Value = argb; }
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Argb(int alpha, int red, int green, int blue) => new Color((alpha << 24) | (red << 16) | (green << 8) | blue);
        public static implicit operator int(Color color) => color.Value;
        public static implicit operator SKColor(Color color) => new SKColor((uint)color.Value);
        public override string ToString() => $"#{(uint)Value:X8}";
    }

    public class Bitmap : Java.Lang.Object
    {
        internal readonly SKBitmap Skia;
        /// <summary>
        /// An image that cannot be decoded throws ArgumentException here, where Android's
        /// BitmapFactory decode methods return null.
        /// </summary>
        internal Bitmap(SKBitmap skia) { Skia = skia ?? throw new ArgumentException("not an image"); }
        public int Width => Skia.Width;
        public int Height => Skia.Height;

        public enum Config { Argb8888 }
        public enum CompressFormat { Png, Jpeg }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var data = Skia.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
            data.SaveTo(stream);
            return true;
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InMutable;
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new Bitmap(SKBitmap.Decode(memory.ToArray()));
        }

        /// <summary>
        /// The options, including InMutable, are ignored.
        /// </summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options options) => new Bitmap(SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length)));

        /// <summary>A drawable or mipmap of the app, from its packed PNG.</summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources resources, int id)
        {
            var (type, name) = Device.Name(id).Value;
            using var stream = Device.Open($"{type}/{name}.png");
            return DecodeStream(stream);
        }
    }

    public class Rect : Java.Lang.Object
    {
        internal readonly SKRect Skia;
        public Rect(int left, int top, int right, int bottom) { Skia = new SKRect(left, top, right, bottom); }
    }

    public class RectF : Java.Lang.Object
    {
        internal readonly SKRect Skia;
        public RectF(Rect rect) { Skia = rect.Skia; }
    }

    public static class PorterDuff
    {
        public enum Mode { SrcIn }
    }

    public class PorterDuffXfermode : Java.Lang.Object
    {
        internal readonly SKBlendMode Mode;
        /// <summary>
        /// The mode argument is ignored and SrcIn is always used; Android uses the mode it is
        /// given.
        /// </summary>
        public PorterDuffXfermode(PorterDuff.Mode mode) { Mode = SKBlendMode.SrcIn; }
    }

    public class Paint : Java.Lang.Object
    {
        internal readonly SKPaint Skia = new SKPaint();
        public bool AntiAlias { get => Skia.IsAntialias; set => Skia.IsAntialias = value; }
        public Color Color { get => new Color((int)(uint)Skia.Color); set => Skia.Color = value; }
        public void SetXfermode(PorterDuffXfermode mode) => Skia.BlendMode = mode.Mode;
    }

    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas skia;
        public Canvas(Bitmap bitmap) { skia = new SKCanvas(bitmap.Skia); }
        /// <summary>
        /// Skia's Clear replaces every pixel, so a translucent colour is not blended; Android's
        /// drawARGB fills using SRC_OVER.
        /// </summary>
        public void DrawARGB(int a, int r, int g, int b) => skia.Clear(new SKColor((byte)r, (byte)g, (byte)b, (byte)a));
        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) { skia.DrawRoundRect(rect.Skia, rx, ry, paint.Skia); skia.Flush(); }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            using var image = SKImage.FromBitmap(bitmap.Skia);
            skia.DrawImage(image, src.Skia, dst.Skia, paint.Skia);
            skia.Flush();
        }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>A drawable resource, named by its id; nothing is drawn.</summary>
    public class Drawable : Java.Lang.Object
    {
        readonly int resId;
        Color? filter;
        public Drawable(int resId) { this.resId = resId; }
        public ConstantState GetConstantState() => new ConstantState(this);
        public Drawable Mutate() => this;
        /// <summary>
        /// The mode is ignored; only the colour is kept, for ToString.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => filter = color;
        public override string ToString() => (Device.Name(resId)?.name ?? resId.ToString()) + (filter.HasValue ? " " + filter : "");

        public class ConstantState : Java.Lang.Object
        {
            readonly Drawable drawable;
            internal ConstantState(Drawable drawable) { this.drawable = drawable; }
            public Drawable NewDrawable() => new Drawable(drawable.resId);
        }
    }
}
