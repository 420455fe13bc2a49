// Stand-in for the common library's extension methods that format values for log messages.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace allalor.common.utils
{
    public static class Extensions
    {
        /// <summary>
        /// The method as it is declared, e.g. "Void OnSum(Int32 total)".
        /// </summary>
        public static string ToStringSignature(this MethodInfo method)
        {
            var parameters = method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name);
            return string.Format("{0} {1}({2})", method.ReturnType.Name, method.Name, string.Join(", ", parameters));
        }

        /// <summary>
        /// Each element with its type, e.g. "Int64 5, String a".
        /// </summary>
        public static string ToStringElement(this object[] elements)
        {
            return string.Join(", ", elements.Select(e => e == null ? "null" : e.GetType().Name + " " + e));
        }

        /// <summary>
        /// The elements in brackets, e.g. "[1, 2]".
        /// </summary>
        public static string ListDump(this IList list)
        {
            return "[" + string.Join(", ", list.Cast<object>()) + "]";
        }
    }
}
