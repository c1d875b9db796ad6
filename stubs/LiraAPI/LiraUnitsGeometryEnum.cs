// Замена COM-интерфейсов ЛИРА-САПР (хост недоступен): единицы геометрии модели.
namespace LiraAPI
{
    public enum LiraUnitsGeometryEnum
    {
        kLiraUnitsGeometry_m,
        kLiraUnitsGeometry_cm,
        kLiraUnitsGeometry_mm,
        kLiraUnitsGeometry_ft,
        kLiraUnitsGeometry_in
    }
}
