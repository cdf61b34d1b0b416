/*
 * Integer counter whose Add and Subtract lock on a private object so that concurrent updates are
 * not lost; Count returns the current field value.
 */
namespace CrossLink.Core.Domain
{
    public class ConcurrentCounter
    {
        int _value;
        readonly object _syncRoot = new object();
        public ConcurrentCounter()
        {
            _value = 0;
        }
        public ConcurrentCounter(int value)
        {
            _value = value;
        }

        public int Count => _value;

        public void Add(int value)
        {
            // The lock makes the read-modify-write of += atomic across threads.
            lock(_syncRoot)
            {
                _value += value;
            }
        }
        public void Subtract(int value)
        {
            lock(_syncRoot)
            {
                _value -= value;
            }
        }
    }
}
