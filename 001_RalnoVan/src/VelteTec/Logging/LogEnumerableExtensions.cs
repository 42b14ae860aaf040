/*
 * DequeueLast keeps the last count entries of a sequence, in their order (the newest of a log
 * buffer). A count of zero or less gives none.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.VelteTec.Logging
{
    public static class LogEnumerableExtensions
    {
        public static IEnumerable<T> DequeueLast<T>(this IEnumerable<T> source, int count)
        {
            if (count <= 0) return Enumerable.Empty<T>();
            var cola = new Queue<T>();
            foreach (var item in source)
            {
                cola.Enqueue(item);
                if (cola.Count > count) cola.Dequeue();
            }
            return cola;
        }
    }
}
