// Stand-in for Xamarin.Android's Java interop: java.lang.reflect.Method, answered by .NET reflection.
using System.Reflection;

namespace Java.Lang.Reflect
{
    public sealed class Method : Object
    {
        private readonly MethodInfo _Method;

        internal Method(MethodInfo method)
        {
            _Method = method;
        }

        public string Name => _Method.Name;

        public Object Invoke(Object receiver, params Object[] args)
        {
            return new Object(_Method.Invoke(receiver, args));
        }
    }
}
