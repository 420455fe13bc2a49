// Stand-in for the common library's type registry, which holds the names the server knows classes
// by; here that name is the type's full name.
using System;

namespace allalor.common.typeregistry
{
    public static class TypeRegistry
    {
        public static string GetRegisteredClassName(Type type)
        {
            return type.FullName;
        }
    }
}
