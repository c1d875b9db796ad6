// Замена COM-интерфейсов ЛИРА-САПР (хост недоступен): вид подобранного армирования (полное / по прочности).
namespace LiraAPI
{
    public enum LiraReinforcementDataEnum
    {
        kLiraReinforcementData_Total = 0,
        kLiraReinforcementData_Strength = 1
    }
}
