/*
 * Extends ObservableCollection so that, while UniqueContent is on, an item equal to one already
 * held (by the constructor's comparer) is neither inserted nor assigned. A HashSet mirrors the
 * contents for that test. The overridden insert, set and remove hooks update it while
 * UniqueContent is on, clear always updates it, and the base calls still raise the change
 * notifications.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Utils
{
    public class ObservableUniqueCollection<T> : ObservableCollection<T>
    {
        private readonly HashSet<T> _hashSet;
        public bool UniqueContent { get; set; } = true;

        public ObservableUniqueCollection(IEqualityComparer<T> equalityComparer)
        {
            _hashSet = new HashSet<T>(equalityComparer);
        }

        /// <summary>
        /// Goes through InsertItem at the end position, so each item is filtered on its own and
        /// raises its own notification; duplicates are skipped without error.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                InsertItem(Count, item);
        }

        protected override void InsertItem(int index, T item)
        {
            if (UniqueContent)
            {
                if (_hashSet.Add(item))
                    base.InsertItem(index, item);
            }
            else
                base.InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _hashSet.Clear();
        }

        protected override void RemoveItem(int index)
        {
            if (UniqueContent)
            {
                T oldItem = this[index];
                _hashSet.Remove(oldItem);
                base.RemoveItem(index);
            }
            else
                base.RemoveItem(index);
        }

        /// <summary>
        /// Adding the new item to the set first doubles as the duplicate check: if an equal item
        /// exists anywhere, including at index itself, nothing changes and no notification is
        /// raised.
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            if (UniqueContent)
            {
                if (_hashSet.Add(item))
                {
                    T oldItem = this[index];
                    _hashSet.Remove(oldItem);
                    base.SetItem(index, item);
                }
            }
            else
                base.SetItem(index, item);
        }
    }
}
