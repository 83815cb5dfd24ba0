/*
 * Event data for a value change: the value, its eUpdateSource origin, and untyped Tag and Entry
 * objects.
 */
using System;
using TELNELIN.UI.ElementState.Core.Enums;

namespace TELNELIN.UI.ElementState.Core.Common
{
    public class ValueChangedEventArgs : EventArgs
    {
        public object Value;
        public eUpdateSource UpdateSource;
        public object Tag;
        public object Entry;
    }
}
