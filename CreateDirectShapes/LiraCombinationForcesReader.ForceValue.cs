using System;
using System.Collections.Generic;
using System.Globalization;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        private static double GetForceValue(dynamic response, ForceComponent component, int element, int section, int combination, int limitState, bool isRsu, ICollection<string> errors)
        {
            int num = (isRsu ? limitState : combination);
            int num2 = (isRsu ? combination : limitState);
            try
            {
                switch (component.ApiMethod)
                {
                    case "GetBarN":
                        return Convert.ToDouble(response.GetBarN(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetBarMx":
                        return Convert.ToDouble(response.GetBarMx(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetBarMy":
                        return Convert.ToDouble(response.GetBarMy(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetBarMz":
                        return Convert.ToDouble(response.GetBarMz(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetBarQy":
                        return Convert.ToDouble(response.GetBarQy(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetBarQz":
                        return Convert.ToDouble(response.GetBarQz(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateNx":
                        return Convert.ToDouble(response.GetPlateNx(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateNy":
                        return Convert.ToDouble(response.GetPlateNy(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateTxy":
                        return Convert.ToDouble(response.GetPlateTxy(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateMx":
                        return Convert.ToDouble(response.GetPlateMx(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateMy":
                        return Convert.ToDouble(response.GetPlateMy(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateMxy":
                        return Convert.ToDouble(response.GetPlateMxy(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateQx":
                        return Convert.ToDouble(response.GetPlateQx(element, section, num, num2), CultureInfo.InvariantCulture);
                    case "GetPlateQy":
                        return Convert.ToDouble(response.GetPlateQy(element, section, num, num2), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                errors.Add(component.Name + "=" + ex.GetType().Name);
            }
            return 0.0;
        }
    }
}
