// Замена Revit API (хост недоступен): FillPatternElement и FillPattern — образцы штриховки документа
namespace Autodesk.Revit.DB
{
    public partial class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        /// <summary>Образец штриховки в документе (сторона хоста).</summary>
        public FillPatternElement(Document document, FillPattern pattern)
            : base(document, BuiltInCategory.INVALID, pattern?.Name)
        {
            _pattern = pattern ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(pattern));
        }

        public FillPattern GetFillPattern() => new FillPattern(_pattern.Name, _pattern.IsSolidFill);
    }

    public partial class FillPattern : System.IDisposable
    {
        /// <summary>Образец с именем; isSolidFill — сплошная заливка (сторона хоста).</summary>
        public FillPattern(string name, bool isSolidFill)
        {
            Name = name ?? string.Empty;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; set; }
        public bool IsSolidFill { get; }

        public void Dispose() { }
    }
}
