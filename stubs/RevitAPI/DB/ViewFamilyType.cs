// Замена Revit API (хост недоступен): ViewFamily, ViewFamilyType — семейство вида и тип вида (разрез, план, лист…)
namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional = 102, Schedule = 105,
        Legend = 109,
        StructuralPlan = 112, FloorPlan = 113, CeilingPlan = 114, AreaPlan = 115, Elevation = 116, Section = 117,
        Detail = 118, Drafting = 119, Sheet = 120,
    }

    public partial class ViewFamilyType : ElementType
    {
        /// <summary>Тип вида семейства viewFamily (сторона хоста).</summary>
        public ViewFamilyType(Document document, string name, ViewFamily viewFamily)
            : base(document, name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }
}
