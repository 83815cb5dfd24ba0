/*
 * Holds one element and up to nine optional state handlers for it, one per kind: visibility,
 * selection, enabled, selector, text, toggle, click, range and label. Each property setter
 * disposes the handler it replaces before storing the new one. It then hands the new handler the
 * element, either as the FrameworkElement itself or cast with as to the control type that kind
 * needs. A cast that fails yields null, so a handler assigned to the wrong kind of element gets a
 * null control rather than an exception. Assigning null disposes the current handler and leaves
 * the slot empty.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public class ElementStateInterface
    {
        protected IElementStateVisible IElementStatevisible;
        protected IElementStateSelected IElementStateselected;
        protected IElementStateEnabled IElementStateenabled;
        protected IElementStateSelector IElementStateselector;
        protected IElementStateText IElementStatetext;
        protected IElementStateToggle IElementStatetoggle;
        protected IElementStateClick IElementStateclick;
        protected IElementStateRange IElementStaterange;
        protected IElementStateLabel IElementStatelabel;

        /// <summary>
        /// Set once in the constructor; every setter reads it when wiring a new handler.
        /// </summary>
        public FrameworkElement Element { get; private set; }

        public ElementStateInterface(FrameworkElement element)
        {
            Element = element;
        }

        /// <summary>
        /// Visible, Selected and Enabled receive the element uncast, so they accept any
        /// FrameworkElement.
        /// </summary>
        public IElementStateVisible Visible
        {
            get
            {
                return IElementStatevisible;
            }
            set
            {
                // Dispose runs before the new value is stored, so the old handler is released even
                // when null is assigned.
                if (IElementStatevisible != null)
                    IElementStatevisible.Dispose();
                IElementStatevisible = value;

                if (value != null)
                    value.Element = Element;
            }
        }

        public IElementStateSelected Selected
        {
            get
            {
                return IElementStateselected;
            }
            set
            {
                if (IElementStateselected != null)
                    IElementStateselected.Dispose();

                IElementStateselected = value;
                if (value != null)
                    value.Element = Element;
            }
        }

        public IElementStateEnabled Enabled
        {
            get
            {
                return IElementStateenabled;
            }
            set
            {
                if (IElementStateenabled != null)
                    IElementStateenabled.Dispose();

                IElementStateenabled = value;
                if (value != null)
                    value.Element = Element;
            }
        }

        public IElementStateSelector Selector
        {
            get
            {
                return IElementStateselector;
            }
            set
            {
                if (IElementStateselector != null)
                    IElementStateselector.Dispose();

                IElementStateselector = value;
                // Only Selector-derived elements, such as ListBox or ComboBox, get a non-null
                // Select here.
                if(value != null)
                    value.Select = Element as System.Windows.Controls.Primitives.Selector;
            }
        }

        public IElementStateText Text
        {
            get
            {
                return IElementStatetext;
            }
            set
            {
                if (IElementStatetext != null)
                    IElementStatetext.Dispose();
                IElementStatetext = value;

                // Only a TextBox element reaches the text handler; any other element passes null.
                if (value != null)
                    value.TextBox = Element as TextBox;
            }
        }

        public IElementStateToggle Toggle
        {
            get
            {
                return IElementStatetoggle;
            }
            set
            {
                if (IElementStatetoggle != null)
                    IElementStatetoggle.Dispose();

                IElementStatetoggle = value;

                // In WPF, check boxes and radio buttons derive from ToggleButton, so they pass
                // this cast.
                if (value != null)
                    value.Toggle = Element as System.Windows.Controls.Primitives.ToggleButton;
            }
        }

        public IElementStateClick Clicked
        {
            get
            {
                return IElementStateclick;
            }
            set
            {
                if (IElementStateclick != null)
                    IElementStateclick.Dispose();

                IElementStateclick = value;

                // ButtonBase is the shared base of the clickable button types.
                if (value != null)
                    value.Click = Element as System.Windows.Controls.Primitives.ButtonBase;
            }
        }

        public IElementStateRange Range
        {
            get
            {
                return IElementStaterange;
            }
            set
            {
                if (IElementStaterange != null)
                    IElementStaterange.Dispose();

                IElementStaterange = value;

                // RangeBase is the base of sliders, scroll bars and progress bars.
                if (value != null)
                    value.Range = Element as System.Windows.Controls.Primitives.RangeBase;
            }
        }

        public IElementStateLabel Label
        {
            get
            {
                return IElementStatelabel;
            }
            set
            {
                if (IElementStatelabel != null)
                    IElementStatelabel.Dispose();

                IElementStatelabel = value;

                // Only a Label element, not a TextBlock, is passed to the label handler.
                if (value != null)
                    value.Label = Element as System.Windows.Controls.Label;
            }
        }

    }
}
