/*
 * Creates a single T on the first read of Instance, under a lock so concurrent callers share one
 * object, and runs the overridable Init hook once on it.
 */
namespace RennoVex.Utils
{
    public abstract class LazySingleton<T> where T : LazySingleton<T>, new()
    {
        private static readonly object _lock = new object();
        private static T _instance;

        public static T Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new T();
                        // Init runs inside the lock, so other threads wait until it has finished.
                        _instance.Init();
                    }
                    return _instance;
                }
            }
        }

        protected virtual void Init()
        {
        }
    }
}
