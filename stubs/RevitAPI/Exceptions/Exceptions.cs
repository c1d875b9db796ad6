// Замена Revit API (хост недоступен): исключения Autodesk.Revit.Exceptions
using System;

namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : Exception
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }

    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
    }

    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
    }

    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
        public ArgumentException(string message, string paramName) : base(message + " Parameter name: " + paramName) { ParamName = paramName; }
        public string ParamName { get; }
    }

    public partial class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException() { }
        public ArgumentNullException(string paramName) : base("Value cannot be null.", paramName) { }
    }

    public partial class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException() { }
        public ArgumentOutOfRangeException(string paramName) : base("Value is out of range.", paramName) { }
    }

    public partial class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    /// <summary>Изменение документа вне открытой транзакции.</summary>
    public partial class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
    }
}
