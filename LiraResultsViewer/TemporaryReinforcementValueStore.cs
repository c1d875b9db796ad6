/*
 * Keeps reinforcement values in memory per open document, layered over values read from the
 * elements themselves. Each Document object gets a random key through a ConditionalWeakTable.
 * Values are stored in a TemporaryValueIndex under that key, the parameter name and the element's
 * UniqueId. Reads prefer a stored value and otherwise fall back to ReinforcementValueAccessor.
 */
using System;
using System.Runtime.CompilerServices;
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    /// <summary>
    /// Временный источник значений армирования результатов.
    /// Значения хранятся только в памяти для открытого документа.
    /// </summary>
    internal sealed class TemporaryReinforcementValueStore
    {
        private readonly TemporaryValueIndex _index = new();
        /// <summary>
        /// The weak table does not keep a document alive, and a different Document object gets a
        /// different key.
        /// </summary>
        private readonly ConditionalWeakTable<Revit.Document, DocumentIdentity> _documentIdentities = new();

        public double? GetValue(Revit.Document document, Revit.Element element, string parameterName)
        {
            if (document == null || element == null || string.IsNullOrWhiteSpace(parameterName))
                return null;

            // A stored value wins over the element's own parameter value.
            if (_index.TryGet(GetDocumentKey(document), parameterName, element.UniqueId, out double temporaryValue))
                return temporaryValue;

            return ReinforcementValueAccessor.GetValue(element, parameterName);
        }

        /// <summary>
        /// A blank parameter name is rejected by the index with ArgumentException.
        /// </summary>
        public void SetValue(Revit.Document document, Revit.Element element, string parameterName, double value)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (element == null) throw new ArgumentNullException(nameof(element));

            _index.Set(GetDocumentKey(document), parameterName, element.UniqueId, value);
        }

        public bool HasTemporaryValue(Revit.Document document, Revit.Element element, string parameterName)
        {
            return document != null
                && element != null
                && !string.IsNullOrWhiteSpace(parameterName)
                && _index.TryGet(GetDocumentKey(document), parameterName, element.UniqueId, out _);
        }

        /// <summary>
        /// Returns how many element values were removed; a null document or a null name list
        /// removes nothing.
        /// </summary>
        public int Clear(Revit.Document document, params string[] parameterNames)
        {
            return document == null ? 0 : _index.Clear(GetDocumentKey(document), parameterNames ?? Array.Empty<string>());
        }

        private string GetDocumentKey(Revit.Document document)
        {
            return _documentIdentities.GetValue(document, _ => new DocumentIdentity()).Key;
        }

        private sealed class DocumentIdentity
        {
            /// <summary>
            /// 32 hex digits without dashes.
            /// </summary>
            public string Key { get; } = Guid.NewGuid().ToString("N");
        }
    }
}
