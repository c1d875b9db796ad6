// Замена Revit API (хост недоступен): атрибуты команд (Autodesk.Revit.Attributes)
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
