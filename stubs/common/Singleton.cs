// Stand-in for the common library's singleton base class.
namespace allalor.common.patterns
{
    public class Singleton<T> where T : class, new()
    {
        private static T instance;

        /// <summary>
        /// The one instance, made on first use.
        /// </summary>
        public static T Instance
        {
            get { return instance ?? (instance = new T()); }
        }
    }
}
