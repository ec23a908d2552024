// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1,
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
