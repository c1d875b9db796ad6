/*
 * Reads one internal-force value for a given element, section, combination and limit state from a
 * late-bound response object. It picks the response method by the component's method-name string,
 * and swaps the order of the two load indices when the RSU flag is set. Any exception thrown by
 * the call or the conversion is recorded in the caller's error collection, and zero is returned
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        /// <summary>
        /// The switch covers fourteen bar and plate method names; an unmatched name leaves the
        /// switch and returns 0.0 without adding an error.
        /// </summary>
        private static double GetForceValue(dynamic response, ForceComponent component, int element, int section, int combination, int limitState, bool isRsu, ICollection<string> errors)
        {
            // With isRsu the limit state is passed first and the combination second; otherwise the
            // order is reversed. For example, combination 3 and limit state 1 give (…, 1, 3) when
            // isRsu is true and (…, 3, 1) when it is false.
            int firstIndex = isRsu ? limitState : combination;
            int secondIndex = isRsu ? combination : limitState;
            try
            {
                // Because response is dynamic, each member is bound at run time, so a method the
                // object lacks throws here and is handled by the catch.
                switch (component.ApiMethod)
                {
                    case "GetBarN":
                        // InvariantCulture makes a string result parse with '.' as the decimal
                        // separator, whatever the thread culture.
                        return Convert.ToDouble(response.GetBarN(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetBarMx":
                        return Convert.ToDouble(response.GetBarMx(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetBarMy":
                        return Convert.ToDouble(response.GetBarMy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetBarMz":
                        return Convert.ToDouble(response.GetBarMz(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetBarQy":
                        return Convert.ToDouble(response.GetBarQy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetBarQz":
                        return Convert.ToDouble(response.GetBarQz(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateNx":
                        return Convert.ToDouble(response.GetPlateNx(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateNy":
                        return Convert.ToDouble(response.GetPlateNy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateTxy":
                        return Convert.ToDouble(response.GetPlateTxy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateMx":
                        return Convert.ToDouble(response.GetPlateMx(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateMy":
                        return Convert.ToDouble(response.GetPlateMy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateMxy":
                        return Convert.ToDouble(response.GetPlateMxy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateQx":
                        return Convert.ToDouble(response.GetPlateQx(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                    case "GetPlateQy":
                        return Convert.ToDouble(response.GetPlateQy(element, section, firstIndex, secondIndex), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is kept, not its message, joined to the component
                // name as "Name=TypeName".
                errors.Add(component.Name + "=" + ex.GetType().Name);
            }
            // Zero comes back on a failed call, on an unmatched method name, and on a real zero
            // result, so only the errors collection tells failures apart.
            return 0.0;
        }
    }
}
