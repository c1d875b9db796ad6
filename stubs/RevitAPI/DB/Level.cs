// Замена Revit API (хост недоступен): Level — уровень с отметкой
namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        /// <summary>Уровень с отметкой elevation (футы) — сторона хоста.</summary>
        public Level(Document document, string name, double elevation)
            : base(document, BuiltInCategory.OST_Levels, name)
        {
            AddParameter(BuiltInParameter.LEVEL_ELEV, StorageType.Double, elevation, false, SpecTypeId.Length);
        }

        public double Elevation
        {
            get => get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble();
            set => get_Parameter(BuiltInParameter.LEVEL_ELEV).Set(value);
        }

        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) => null;
    }
}
