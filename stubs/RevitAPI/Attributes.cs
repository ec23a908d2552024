// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Automatic = 0,
        Manual = 1,
        ReadOnly = 2,
    }

    public enum RegenerationOption
    {
        Automatic = 0,
        Manual = 1,
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class JournalingAttribute : Attribute
    {
        public JournalingAttribute(JournalingMode mode) { Mode = mode; }
        public JournalingMode Mode { get; }
    }

    public enum JournalingMode
    {
        UsingCommandData = 0,
        NoCommandData = 1,
    }
}
