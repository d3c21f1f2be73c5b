// Stand-in for the Revit API (Autodesk.Revit.Attributes), written for FenbeVel from its call sites; not Autodesk's code.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown when the user cancels an operation (Esc during a pick).</summary>
    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }

    public partial class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }
}
