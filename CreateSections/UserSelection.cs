using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CreateSections
{
    // Данные выбора пользователя (вне окна: их читает логика создания разрезов)
    public class SheetParameterValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ScheduleParameterValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Holds only strings, so it serializes without conversion.
    /// </summary>
    [Serializable]
    public class ScheduleRule
    {
        public string SourceName { get; set; }
        public string ViewNameTemplate { get; set; }
        public string FilterFieldName { get; set; }
        public string FilterValue { get; set; }
    }

    /// <summary>
    /// One template set per view kind. All three are created non-null, so callers may still
    /// null-check after reassignment.
    /// </summary>
    public class TripleTemplates
    {
        public TemplateWithOffsets Along = new TemplateWithOffsets();
        public TemplateWithOffsets Across = new TemplateWithOffsets();
        public TemplateWithOffsets Plan = new TemplateWithOffsets();
    }

    public class ElementMode
    {
        /// <summary>
        /// Public fields, not properties, unlike the settings in UserSelection.
        /// </summary>
        public bool DoFormwork;
        public TripleTemplates FW = new TripleTemplates();
    }

    public class UserSelection
    {
        public ElementMode Common = new ElementMode();
        public bool CreateSheets { get; set; }
        /// <summary>
        /// InvalidElementId means no titleblock chosen.
        /// </summary>
        public ElementId TitleblockTypeId { get; set; } = ElementId.InvalidElementId;
        public string SheetNameTemplate { get; set; }
        /// <summary>
        /// Lists start empty rather than null.
        /// </summary>
        public List<ScheduleRule> ScheduleRules { get; set; } = new List<ScheduleRule>();
        public List<SheetParameterValue> SheetParameters { get; set; } = new List<SheetParameterValue>();
        public List<ScheduleParameterValue> ScheduleParameters { get; set; } = new List<ScheduleParameterValue>();
        public bool CreateSchedules { get; set; }
    }
}
