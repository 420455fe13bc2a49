// Stand-in for the common library's id source.
using System.Threading;

namespace allalor.common.id
{
    public static class UniqueId
    {
        private static long last;

        public static long Next
        {
            get { return Interlocked.Increment(ref last); }
        }
    }
}
