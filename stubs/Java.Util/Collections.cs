// Stand-in for Xamarin.Android's Java interop: java.util.Enumeration and Collections.list.
using System.Collections;

namespace Java.Util
{
    public interface IEnumeration
    {
        bool HasMoreElements { get; }

        Java.Lang.Object NextElement();
    }

    public static class Collections
    {
        public static IList List(IEnumeration e)
        {
            var list = new ArrayList();
            while (e.HasMoreElements)
            {
                list.Add(e.NextElement());
            }
            return list;
        }
    }
}
