// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Colors): not the real product.
namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Unlike the AutoCAD enum, this one has no ByPen, LayerOff or LayerFrozen members.
    /// </summary>
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC5, None = 0xC8 }

    /// <summary>An indexed colour: 1-255, 0 = by block, 256 = by layer.</summary>
    public sealed partial class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            else if (method == ColorMethod.ByBlock) index = 0;
            return new Color(method, index);
        }

        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorIndex.ToString();
    }
}
