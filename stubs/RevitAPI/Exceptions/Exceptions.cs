// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.Exceptions
{
    /// <summary>Base of the exceptions the API throws.</summary>
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message)
            : base(message)
        {
        }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message)
            : base(message)
        {
        }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string parameterName)
            : base("The argument " + parameterName + " is null.")
        {
        }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The user cancelled (for example a pick with Esc).</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message)
            : base(message)
        {
        }
    }
}
