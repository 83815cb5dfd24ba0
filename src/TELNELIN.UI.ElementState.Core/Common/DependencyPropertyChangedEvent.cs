/*
 * Turns a per-instance dependency-property change callback into an event: Update is the handler
 * attached to the property descriptor, and it forwards each change to ValueChanged subscribers.
 * When InitialUpdate is true, each new subscriber is also called once right away with the stored
 * sender.
 */
using System;
using System.Windows;

namespace TELNELIN.UI.ElementState.Core.Common
{
    public class DependencyPropertyChangedEvent
    {
        private object Sender;

        public DependencyPropertyChangedEvent(object sender)
        {
            Sender = sender;
        }

        public event EventHandler<EventArgs> ValueChanged
        {
            add
            {
                valueChanged += value;
                // Only the new subscriber gets the initial call.
                if (InitialUpdate)
                    value(Sender, new EventArgs());
            }
            remove { valueChanged -= value; }
        }

        public bool InitialUpdate { get; set; }
        event EventHandler<EventArgs> valueChanged;

        /// <summary>
        /// Forwards the caller's sender and args as given, not the stored Sender.
        /// </summary>
        public void Update(object sender, EventArgs e)
        {
            if (valueChanged != null)
                valueChanged(sender, e);
        }
    }
}
