using System;
using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// A <see cref="List{T}"/> such that Dispose will dispose all items and clear the list
    /// </summary>
    public class AutoDisposeList<T> : List<T>, IDisposable where T : IDisposable
    {
        /// <summary>
        /// An item whose Dispose throws leaves later items undisposed and the list uncleared.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in this)
                item.Dispose();
            Clear();
        }
    }
}
