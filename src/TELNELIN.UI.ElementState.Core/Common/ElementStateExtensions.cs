/*
 * Helper extensions for element state: percentage arithmetic, an edit-mode test based on focus and
 * capture, and attaching or detaching dependency-property change handlers through
 * DependencyPropertyDescriptor for the instance's runtime type.
 */
using System;
using System.Windows;
using TELNELIN.UI.ElementState.Core.Interfaces;
using System.Windows.Threading;
using System.ComponentModel;

namespace TELNELIN.UI.ElementState.Core.Common
{
    public static class ElementStateExtensions
    {
        /// <summary>
        /// Returns percent of value, for example 200.0.Percentage(25) gives (25 / 100) * 200 = 50.
        /// </summary>
        public static double Percentage(this double value, double percent)
        {
            return (percent / 100) * value;
        }


        public static bool IsInEditMode(this FrameworkElement instance)
        {
            bool value = false;
            if (instance is IEditMode)
                value = (instance as IEditMode).IsInEditMode;

            // A non-focusable element is never in edit mode; otherwise the IEditMode flag, any
            // mouse capture or any focus makes it true.
            return instance.Focusable && (value || instance.IsMouseCaptured || instance.IsFocused || instance.IsKeyboardFocused || instance.IsMouseCaptureWithin);
        }

        public static void UnRegisterDP(this object instance, DependencyProperty property, EventHandler eventHandler)
        {
            // A null property or handler makes this a no-op, as does a type with no descriptor for
            // the property.
            if (property != null && eventHandler != null)
            {
                DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property, instance.GetType());
                if (descriptor != null)
                    descriptor.RemoveValueChanged(instance, eventHandler);
            }
        }

        public static DependencyPropertyChangedEvent RegisterDP(this object instance, DependencyProperty property, bool initalUpdate)
        {
            DependencyPropertyDescriptor descriptor;
            descriptor = DependencyPropertyDescriptor.FromProperty(property, instance.GetType());
            // InitialUpdate is set before anyone can subscribe, so ValueChanged's add already sees
            // it.
            DependencyPropertyChangedEvent dpce = new DependencyPropertyChangedEvent(instance) { InitialUpdate = initalUpdate };

            // Update itself is the handler, so instance.UnRegisterDP(property, dpce.Update) removes it.
            if(descriptor != null)
                descriptor.AddValueChanged(instance, dpce.Update);

            return dpce;
        }
    }

}
