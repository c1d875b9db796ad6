/*
 * Reads the reinforcement value of a result shape. It first tries a double parameter with the
 * given name. If that fails and the name is one of the known plate reinforcement names, it reads a
 * value dictionary from extensible storage. Returns null when neither source has the value.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExtensibleStorage;
using CreateDirectShapes;
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    /// <summary>
    /// Постоянное значение армирования результатной фигуры: параметр элемента с этим именем,
    /// иначе армирование пластины, сохранённое CreateDirectShapes в ExtensibleStorage.
    /// </summary>
    internal static class ReinforcementValueAccessor
    {
        public static double? GetValue(Revit.Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
                return null;

            Revit.Parameter parameter = element.LookupParameter(parameterName);
            // Only a parameter that has a value and stores a double is used. A text or integer
            // parameter with that name falls through to the storage lookup.
            if (parameter != null && parameter.HasValue && parameter.StorageType == Revit.StorageType.Double)
                return parameter.AsDouble();

            // «Lira.AS1.Полная» хранится под ключом «Total.AS1», «Lira.AS1.Прочность» — под «Strength.AS1».
            int index = Array.IndexOf(LiraResultParameterNames.PlateReinforcementValues, parameterName);
            // Names that are not in the list skip the storage lookup. A schema that is not
            // registered in this session also gives null.
            Schema schema = index < 0 ? null : Schema.Lookup(LiraExtensibleStorageService.ReinforcementSchemaGuid);
            if (schema == null)
                return null;

            Entity entity = element.GetEntity(schema);
            if (!entity.IsValid())
                return null;

            // An even index in the list gives the Total. prefix and an odd index gives Strength.
            // The suffix is the second dot-separated part of the name.
            string key = (index % 2 == 0 ? "Total." : "Strength.") + parameterName.Split('.')[1];
            IDictionary<string, double> values = entity.Get<IDictionary<string, double>>(
                schema.GetField(LiraExtensibleStorageService.ValuesField), Revit.UnitTypeId.General);
            // A missing dictionary or a missing key gives null, not zero.
            return values != null && values.TryGetValue(key, out double value) ? value : (double?)null;
        }
    }
}
