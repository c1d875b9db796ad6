// Замена Revit API (хост недоступен): Definition, InternalDefinition — описание параметра
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        protected Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType ?? new ForgeTypeId(string.Empty);
        }

        public string Name { get; }

        /// <summary>Спецификация (SpecTypeId.Length, SpecTypeId.Number…); пустой ForgeTypeId для текста без спецификации.</summary>
        internal ForgeTypeId DataType { get; }

        /// <summary>GUID общего параметра, если параметр общий.</summary>
        internal Guid? SharedGuid { get; set; }

        public ForgeTypeId GetDataType() => DataType;
    }

    public partial class InternalDefinition : Definition
    {
        private static long _nextUserParameterId = 900000000;

        /// <summary>Описание встроенного параметра.</summary>
        public InternalDefinition(BuiltInParameter builtInParameter, string name = null, ForgeTypeId dataType = null)
            : base(name ?? BuiltInParameterNames.Get(builtInParameter), dataType)
        {
            BuiltInParameter = builtInParameter;
            Id = new ElementId(builtInParameter);
        }

        /// <summary>Описание параметра проекта/общего параметра (хост и тесты).</summary>
        public InternalDefinition(string name, ForgeTypeId dataType = null, Guid? sharedGuid = null)
            : base(name, dataType)
        {
            BuiltInParameter = BuiltInParameter.INVALID;
            Id = new ElementId(System.Threading.Interlocked.Increment(ref _nextUserParameterId));
            SharedGuid = sharedGuid;
        }

        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id { get; }
    }
}
