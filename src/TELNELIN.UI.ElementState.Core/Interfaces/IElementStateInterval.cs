/*
 * An UpdateInterval time span, which every IElementStateValue also carries.
 */
using System;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateInterval
    {
        TimeSpan UpdateInterval { get; set; }
    }

}
