/*
 * Routes every item change of an observable collection to the dispatcher of the thread that
 * created it. As a result, change notifications are raised on that thread even when other threads
 * add or remove items.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// A change made on another thread is carried out through the creating thread's dispatcher.
    /// </summary>
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Captured at construction, so the collection must be created on the thread that owns the
        /// bound UI.
        /// </summary>
        public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

        private void OnDispatcher(Action action)
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }

        protected override void InsertItem(int index, T item) => OnDispatcher(() => base.InsertItem(index, item));
        protected override void RemoveItem(int index) => OnDispatcher(() => base.RemoveItem(index));
        protected override void SetItem(int index, T item) => OnDispatcher(() => base.SetItem(index, item));
        protected override void MoveItem(int oldIndex, int newIndex) => OnDispatcher(() => base.MoveItem(oldIndex, newIndex));
        protected override void ClearItems() => OnDispatcher(() => base.ClearItems());
    }
}
