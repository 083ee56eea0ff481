// Stand-in for the MyGeometry library used by SmartArrangement:
// insertion-ordered set without repeats.
using System.Collections;
using System.Collections.Generic;

namespace MyGeometry
{
    public class Set<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly HashSet<T> seen = new HashSet<T>();

        // Adds the item unless it is already present.
        public void Add(T item)
        {
            if (seen.Add(item))
            {
                items.Add(item);
            }
        }

        public T[] ToArray()
        {
            return items.ToArray();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
