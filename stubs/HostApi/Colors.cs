// Stand-in for the CAD host's color types (Autodesk.AutoCAD.Colors): a color is by layer, by
// block, an index color or a true color, kept as plain values.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByBlock = 0xC1,
        ByLayer = 0xC0,
        ByColor = 0xC2,
        ByAci = 0xC3,
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;

        public static Color FromColorIndex(ColorMethod method, short index) => method switch
        {
            ColorMethod.ByLayer => new Color(method, 256, 0, 0, 0),
            ColorMethod.ByBlock => new Color(method, 0, 0, 0, 0),
            _ => new Color(ColorMethod.ByAci, index, 0, 0, 0),
        };

        public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, -1, red, green, blue);

        public override string ToString() => ColorMethod switch
        {
            ColorMethod.ByLayer => "BYLAYER",
            ColorMethod.ByBlock => "BYBLOCK",
            ColorMethod.ByColor => $"{Red},{Green},{Blue}",
            _ => ColorIndex.ToString(),
        };
    }
}
