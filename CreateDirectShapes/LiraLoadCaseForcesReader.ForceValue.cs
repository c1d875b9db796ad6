/*
 * Reads one force or moment value for a single element, section, load case, shape and history
 * index from a results object whose type is only known at runtime. The component's ApiMethod
 * string picks which late-bound getter is called on that object, and the getter's result is
 * converted to a double. Every outcome that gives no value (a code filtered out, an unrecognised
 * method name, or an exception) returns 0.0. Only exceptions add an entry to the caller's error
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        /// <summary>
        /// The errors collection must not be null, since it is written to inside the catch block.
        /// </summary>
        private static double GetForceValue(object response, ForceComponent component, HashSet<int> availableForces, int element, int section, int loadCase, int shape, int history, ICollection<string> errors)
        {
            // An empty availableForces set turns filtering off, so every component is tried.
            // Otherwise a component whose Code is missing is skipped without calling the response:
            // with {1, 2} and Code 3, the result is 0.0.
            if (availableForces.Count > 0 && !availableForces.Contains(component.Code))
            {
                // A skipped component returns the same 0.0 as a real zero result, so callers
                // cannot tell the two apart.
                return 0.0;
            }

            // The dynamic calls are bound at runtime, so a getter missing from the response object
            // only fails here, inside the try.
            try
            {
                // Each case passes the same five indices in the same order. A new component needs
                // its own case here, or it falls through to the default.
                switch (component.ApiMethod)
                {
                    case "GetBarN":
                        // The invariant culture matters only when the getter returns text, such as
                        // a string. Then "1.5" parses with a dot as the decimal separator whatever
                        // the machine's locale.
                        return Convert.ToDouble(((dynamic)response).GetBarN(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarMx":
                        return Convert.ToDouble(((dynamic)response).GetBarMx(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarMy":
                        return Convert.ToDouble(((dynamic)response).GetBarMy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarMz":
                        return Convert.ToDouble(((dynamic)response).GetBarMz(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarQy":
                        return Convert.ToDouble(((dynamic)response).GetBarQy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarQz":
                        return Convert.ToDouble(((dynamic)response).GetBarQz(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarRy":
                        return Convert.ToDouble(((dynamic)response).GetBarRy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarRz":
                        return Convert.ToDouble(((dynamic)response).GetBarRz(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarBw":
                        return Convert.ToDouble(((dynamic)response).GetBarBw(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetBarTw":
                        return Convert.ToDouble(((dynamic)response).GetBarTw(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateNx":
                        return Convert.ToDouble(((dynamic)response).GetPlateNx(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateNy":
                        return Convert.ToDouble(((dynamic)response).GetPlateNy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateNz":
                        return Convert.ToDouble(((dynamic)response).GetPlateNz(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateTxy":
                        return Convert.ToDouble(((dynamic)response).GetPlateTxy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateTxz":
                        return Convert.ToDouble(((dynamic)response).GetPlateTxz(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateMx":
                        return Convert.ToDouble(((dynamic)response).GetPlateMx(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateMy":
                        return Convert.ToDouble(((dynamic)response).GetPlateMy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateMxy":
                        return Convert.ToDouble(((dynamic)response).GetPlateMxy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateQx":
                        return Convert.ToDouble(((dynamic)response).GetPlateQx(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateQy":
                        return Convert.ToDouble(((dynamic)response).GetPlateQy(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    case "GetPlateRz":
                        return Convert.ToDouble(((dynamic)response).GetPlateRz(element, section, loadCase, shape, history), CultureInfo.InvariantCulture);
                    // An ApiMethod with no matching case gives 0.0 and adds no error, so a
                    // misspelled name fails silently.
                    default:
                        return 0.0;
                }
            }
            catch (Exception ex)
            {
                // Each error is recorded as component name and exception type, for example
                // "N=RuntimeBinderException", with no message. After this, reading can go on with
                // the next component.
                errors.Add($"{component.Name}={ex.GetType().Name}");
                return 0.0;
            }
        }
    }
}
