/*
 * Declares the BooleanOperator choices and the two eUpdateSource origins, Entry and Control.
 */
namespace TELNELIN.UI.ElementState.Core.Enums
{
    public enum BooleanOperator
    {
        NULL, AND, OR
    }

    public enum eUpdateSource
    {
        Entry, Control

    }
}
