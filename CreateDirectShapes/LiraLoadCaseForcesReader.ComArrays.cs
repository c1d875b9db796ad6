/*
 * Reads COM collections through late-bound calls, indexing items from zero and, if any access
 * throws, starting again from one; one method collects each item's Number, the other the items
 * themselves.
 */
namespace CreateDirectShapes {
    using System.Collections.Generic;
    
    internal static partial class LiraLoadCaseForcesReader {
        private static List<int> ReadHistoryNumbers(dynamic valuesObject) {
            List<int> numbers = new List<int>();
            int count = ReadInt(valuesObject.Count);
            try {
                for (int i = 0; i < count; i++) {
                    numbers.Add(ReadInt(valuesObject.Item[i].Number));
                }
            } catch {
                // Clearing discards numbers added before the zero-based pass threw, so the
                // one-based retry adds none twice.
                numbers.Clear();
                for (int idx = 1; idx <= count; idx++) {
                    numbers.Add(ReadInt(valuesObject.Item[idx].Number));
                }
            }
            // An empty collection yields the single number 0.
            if (numbers.Count == 0) {
                numbers.Add(0);
            }
            return numbers;
        }
        private static List<object> ReadComItems(dynamic valuesObject) {
            List<object> items = new List<object>();
            int count = ReadInt(valuesObject.Count);
            try {
                for (int i = 0; i < count; i++) {
                    items.Add(valuesObject.Item[i]);
                }
            } catch {
                // Partial zero-based results are discarded before the one-based pass.
                items.Clear();
                for (int idx = 1; idx <= count; idx++) {
                    items.Add(valuesObject.Item[idx]);
                }
            }
            return items;
        }
    }
}
