// Stand-in for the Android host: a handler posts work to a looper's thread.
namespace Android.OS
{
    public class Handler : Java.Lang.Object
    {
        private readonly Looper _Looper;

        public Handler(Looper looper)
        {
            _Looper = looper;
        }

        public bool Post(System.Action action)
        {
            return _Looper.Enqueue(this, action, 0);
        }

        public bool PostDelayed(System.Action action, long delayMillis)
        {
            return _Looper.Enqueue(this, action, delayMillis);
        }

        // Only the null token (everything this handler posted) is used.
        public void RemoveCallbacksAndMessages(Java.Lang.Object token)
        {
            _Looper.Remove(this);
        }
    }
}
