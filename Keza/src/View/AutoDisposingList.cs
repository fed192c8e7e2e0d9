/*
 * A list that disposes every IDisposable entry when it is cleared or disposed. Dispose only calls
 * Clear, so the list stays usable and empty afterwards. Entries can be added only from inside the
 * assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Keza.View
{
    /// <summary>
    /// Auto disposes elements in list on manual clear or automatic disposal
    /// </summary>
    /// <typeparam name="TEntry"></typeparam>
    public class AutoDisposingList<TEntry> : IEnumerable<TEntry>, IDisposable
    {
        List<TEntry> list;

        public AutoDisposingList()
        {
            list = new List<TEntry>();
        }

        public IEnumerator<TEntry> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count { get { return list.Count; } }

        public TEntry this[int index]
        {
            get
            {
                return list[index];
            }

            set
            {
                list[index] = value;
            }
        }

        internal void Add(TEntry item)
        {
            list.Add(item);
        }

        /// <summary>
        /// Every disposable entry is disposed before the list is emptied. Entries that are not
        /// IDisposable are simply dropped.
        /// </summary>
        public void Clear()
        {
            foreach (var item in list)
            {
                if (item is IDisposable)
                {
                    (item as IDisposable).Dispose();
                }
            }

            list.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
