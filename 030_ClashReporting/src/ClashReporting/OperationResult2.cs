/*
 * Carries an outcome flag and an optional message; Failure and Success set Ok to false or true
 * with the given text.
 */
namespace ClashReporting
{
    public class OperationResult2
    {
        public bool Ok;
        public string Message;

        public static OperationResult2 Failure(string message)
        {
            return new OperationResult2 { Ok = false, Message = message };
        }

        public static OperationResult2 Success(string message)
        {
            return new OperationResult2 { Ok = true, Message = message };
        }
    }
}
