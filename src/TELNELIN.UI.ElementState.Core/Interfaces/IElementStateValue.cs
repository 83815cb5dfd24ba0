/*
 * The base of every state handler: it is disposable, carries controller flags and an update
 * interval, and raises ValueChanged with ValueChangedEventArgs.
 */
using System;
using System.Windows;
using TELNELIN.UI.ElementState.Core.Common;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateValue : IDisposable, IElementStateController, IElementStateInterval
    {
        event EventHandler<ValueChangedEventArgs> ValueChanged;
    }

}
