// Stand-in for Xamarin.Android's Java interop: the base of every Java object.
using System;

namespace Java.Lang
{
    public class Object
    {
        private readonly object _Value;

        public Object()
        {
        }

        internal Object(object value)
        {
            _Value = value;
        }

        public Class Class => new Class(GetType());

        public static explicit operator bool(Object value)
        {
            return Convert.ToBoolean(value._Value);
        }
    }
}
