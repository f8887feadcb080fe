using System;
using System.Runtime.InteropServices;

namespace Z.Expressions
{
    /// <summary>
    /// Lazy value with no locking: under concurrent access the factory can run more than once.
    /// </summary>
    [ComVisible(false)]
    public class LazySingleThread<T>
    {
        private readonly Func<T> valueFactory;
        /// <summary>
        /// Public and writable, so a caller can replace the cached value without going through the
        /// factory.
        /// </summary>
        public T _value;
        private bool _valueCreated;

        public LazySingleThread(Func<T> valueFactory)
        {
            this.valueFactory = valueFactory;
        }

        /// <summary>
        /// Gets a value indicating whether the lazy value is created.
        /// </summary>
        public bool IsValueCreated { get => _valueCreated; set => _valueCreated = value; }

        /// <summary>
        /// Gets the current value.
        /// </summary>
        public T Value
        {
            // If the factory throws, the flag stays false and the next read calls it again.
            get
            {
                if (!IsValueCreated)
                {
                    _value = valueFactory();
                    // Set after the assignment so a failed factory call is not recorded as
                    // created. Setting IsValueCreated back to false makes the next read run the
                    // factory again.
                    IsValueCreated = true;
                }

                return _value;
            }
        }
    }
}
