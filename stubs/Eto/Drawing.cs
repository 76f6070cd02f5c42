// Stand-in for Eto.Drawing: only the members ModelingCommands calls; not Eto's code.
namespace Eto.Drawing
{
    public struct Color
    {
        public float A;
        internal float R, G, B;
        public static Color FromArgb(int red, int green, int blue, int alpha = 255)
            => new Color { R = red / 255f, G = green / 255f, B = blue / 255f, A = alpha / 255f };
        public override string ToString() => $"#{(int)(R * 255):X2}{(int)(G * 255):X2}{(int)(B * 255):X2}";
    }

    public static class Colors
    {
        public static Color Gray => Color.FromArgb(128, 128, 128);
        public static Color White => Color.FromArgb(255, 255, 255);
    }

    public enum SystemFont { Default, Bold }

    [Flags]
    public enum FontDecoration { None = 0, Underline = 1, Strikethrough = 2 }

    public class Font
    {
        public Font(SystemFont systemFont, float? size = null, FontDecoration decoration = FontDecoration.None)
        {
            // A null size gives a fixed 12 in this stub, where Eto uses the platform's default
            // font size.
            SystemFont = systemFont; Size = size ?? 12f; Decoration = decoration;
        }
        public SystemFont SystemFont { get; }
        public float Size { get; }
        internal FontDecoration Decoration { get; }
    }

    public static class SystemFonts
    {
        public static Font Bold(float? size = null, FontDecoration decoration = FontDecoration.None) => new Font(SystemFont.Bold, size, decoration);
    }

    public abstract class Image { }

    public class Bitmap : Image
    {
        public Bitmap(string fileName)
        {
            // Only checks that the file exists and keeps its name; the image is never read, so a
            // file that is not a valid image still succeeds, unlike Eto, which decodes it.
            if (!File.Exists(fileName)) throw new FileNotFoundException("image not found", fileName);
            FileName = fileName;
        }
        public string FileName { get; }
    }

    public struct Padding
    {
        public int Left, Top;
        internal int Right, Bottom;
        public Padding(int all) : this(all, all, all, all) { }
        public Padding(int horizontal, int vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public static readonly Padding Empty = new Padding(0);
        public static implicit operator Padding(int all) => new Padding(all);
    }

    public struct Point
    {
        public Point(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
        public static readonly Size Empty = new Size(0, 0);
    }

    public struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public static implicit operator RectangleF(Rectangle r) => new RectangleF(r.X, r.Y, r.Width, r.Height);
    }
}
