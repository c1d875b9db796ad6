/*
 * In-memory three-level map from a document key, a parameter name and an element UniqueId to a
 * double. Every level compares keys ordinally, so names are case-sensitive. Set creates the inner
 * dictionaries on demand, and TryGet walks them without throwing. Clear drops whole parameters and
 * removes a document key once it has none left.
 */
using System;
using System.Collections.Generic;

namespace LiraResultsViewer
{
    /// <summary>
    /// Небольшой временный индекс &lt;документ → параметр → UniqueId элемента → значение&gt;.
    /// Не использует статические поля и не хранит ElementId как постоянный идентификатор.
    /// </summary>
    public sealed class TemporaryValueIndex
    {
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, double>>> _values =
            new Dictionary<string, Dictionary<string, Dictionary<string, double>>>(StringComparer.Ordinal);

        /// <summary>
        /// Blank keys and NaN or infinite values throw; an existing value for the same three keys
        /// is overwritten.
        /// </summary>
        public void Set(string documentKey, string parameterName, string elementUniqueId, double value)
        {
            ValidateKey(documentKey, nameof(documentKey));
            ValidateKey(parameterName, nameof(parameterName));
            ValidateKey(elementUniqueId, nameof(elementUniqueId));
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value));

            if (!_values.TryGetValue(documentKey, out var parameters))
            {
                parameters = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
                _values[documentKey] = parameters;
            }
            if (!parameters.TryGetValue(parameterName, out var elements))
            {
                elements = new Dictionary<string, double>(StringComparer.Ordinal);
                parameters[parameterName] = elements;
            }
            elements[elementUniqueId] = value;
        }

        /// <summary>
        /// Blank keys simply miss instead of throwing, and on a miss value is left at 0.0.
        /// </summary>
        public bool TryGet(string documentKey, string parameterName, string elementUniqueId, out double value)
        {
            value = 0.0;
            return !string.IsNullOrWhiteSpace(documentKey)
                && !string.IsNullOrWhiteSpace(parameterName)
                && !string.IsNullOrWhiteSpace(elementUniqueId)
                && _values.TryGetValue(documentKey, out var parameters)
                && parameters.TryGetValue(parameterName, out var elements)
                && elements.TryGetValue(elementUniqueId, out value);
        }

        /// <summary>
        /// Example: a document has parameter A with 3 elements and B with 2. Clearing A, A and C
        /// counts A once, skips C, returns 3 and leaves B. Clearing both A and B returns 5 and
        /// drops the document key.
        /// </summary>
        public int Clear(string documentKey, IEnumerable<string> parameterNames)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || parameterNames == null || !_values.TryGetValue(documentKey, out var parameters))
                return 0;

            int removed = 0;
            // The set drops duplicate names, so no entry is counted twice.
            var names = new HashSet<string>(parameterNames, StringComparer.Ordinal);
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name) || !parameters.TryGetValue(name, out var elements))
                    continue;
                removed += elements.Count;
                parameters.Remove(name);
            }

            if (parameters.Count == 0)
                _values.Remove(documentKey);
            return removed;
        }

        private static void ValidateKey(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Value cannot be empty.", parameterName);
        }
    }
}
