// Замена Revit API (хост недоступен): Color — цвет RGB
namespace Autodesk.Revit.DB
{
    public partial class Color : System.IDisposable
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// Always true here; in Revit an invalid color gives false.
        /// </summary>
        public bool IsValid => true;

        public void Dispose() { }

        public override string ToString() => $"({Red}, {Green}, {Blue})";
    }
}
