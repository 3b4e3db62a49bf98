// Stand-in for Xamarin.Android's Java interop: java.lang.Class, answered by .NET reflection.
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
    public sealed class Class : Object
    {
        private readonly System.Type _Type;

        internal Class(System.Type type)
        {
            _Type = type;
        }

        public Reflect.Method[] GetDeclaredMethods()
        {
            // Lists the .NET type's methods, property accessors included.
            return _Type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => new Reflect.Method(m))
                .ToArray();
        }
    }
}
