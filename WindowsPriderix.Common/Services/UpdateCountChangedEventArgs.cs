/*
 * Carries an update count, fixed at construction, to listeners of an UpdateCountChanged event.
 */
using System;

namespace WindowsPriderix.Services
{
    public class UpdateCountChangedEventArgs : EventArgs
    {
        public int UpdateCount { get; private set; }

        public UpdateCountChangedEventArgs(int updateCount)
        {
            UpdateCount = updateCount;
        }
    }
}
