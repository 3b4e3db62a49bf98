// Stand-in for Xamarin.Android's Java interop: the Java exceptions the app catches.
namespace Java.Lang
{
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    public class NullPointerException : Exception
    {
        public NullPointerException(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}
