// Stand-in for Android.Graphics and Android.Graphics.Drawables: colours, typefaces, bitmaps and drawables as values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color Transparent => new Color(0);

        /// <summary>
        /// Unlike Android's parseColor, which needs the leading # and also takes colour names such
        /// as red, this takes six or eight hex digits with or without #; names and other non-hex
        /// text throw FormatException from uint.Parse instead of ArgumentException.
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            string hex = colorString.TrimStart('#');
            uint value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 6)
            {
                value |= 0xFF000000;
            }
            else if (hex.Length != 8)
            {
                throw new ArgumentException("Unknown color " + colorString);
            }
            return new Color(unchecked((int)value));
        }

        public static Color Rgb(int red, int green, int blue)
        {
            return new Color(unchecked((int)(0xFF000000 | (uint)(red << 16) | (uint)(green << 8) | (uint)blue)));
        }

        public static implicit operator int(Color color)
        {
            return color.argb;
        }

        public override string ToString()
        {
            return "#" + argb.ToString("X8", CultureInfo.InvariantCulture);
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1
    }

    public sealed class Typeface : Java.Lang.Object
    {
        private Typeface(TypefaceStyle style)
        {
            Style = style;
        }

        public TypefaceStyle Style { get; }

        public static Typeface DefaultBold { get; } = new Typeface(TypefaceStyle.Bold);
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        internal Bitmap(byte[] data, string source)
        {
            Data = data;
            Source = source;
        }

        internal byte[] Data { get; }
        internal string Source { get; }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Any existing file becomes a Bitmap holding its raw bytes, even if it is not an image,
        /// whereas Android returns null when it cannot decode the file.
        /// </summary>
        public static Bitmap DecodeFile(string pathName)
        {
            return File.Exists(pathName) ? new Bitmap(File.ReadAllBytes(pathName), pathName) : null;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal Drawable(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        internal ColorFilter ColorFilter { get; private set; }
        public int Alpha { get; set; } = 255;

        public void SetColorFilter(ColorFilter colorFilter)
        {
            ColorFilter = colorFilter;
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) : base("color " + color)
        {
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources resources, Stream stream) : base("bitmap")
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            Bitmap = new Bitmap(buffer.ToArray(), "stream");
        }

        public Bitmap Bitmap { get; }
    }

    public enum GradientType
    {
        LinearGradient = 0
    }

    public class GradientDrawable : Drawable
    {
        public enum Orientation
        {
            TopBottom
        }

        private GradientType gradientType;
        private float cornerRadius;

        public GradientDrawable(Orientation orientation, int[] colors) : base("gradient")
        {
            Colors = colors;
        }

        internal int[] Colors { get; }

        public void SetGradientType(GradientType gradient)
        {
            gradientType = gradient;
        }

        public void SetCornerRadius(float radius)
        {
            cornerRadius = radius;
        }
    }

    public class StateListDrawable : Drawable
    {
        private readonly List<KeyValuePair<int[], Drawable>> states = new List<KeyValuePair<int[], Drawable>>();
        private int exitFadeDuration;

        public StateListDrawable() : base("state list")
        {
        }

        public void SetExitFadeDuration(int ms)
        {
            exitFadeDuration = ms;
        }

        public void AddState(int[] stateSet, Drawable drawable)
        {
            states.Add(new KeyValuePair<int[], Drawable>(stateSet, drawable));
        }
    }
}
