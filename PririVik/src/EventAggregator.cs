/*
 * Synchronous in-process publish/subscribe keyed by the generic type argument, with one static
 * handler table for the whole process.
 */
namespace PririVik
{
    internal class EventAggregator
    {
        private static readonly Dictionary<Type, List<Action<object>>> _subscribers = new();

        public static void Subscribe<T>(Action<T> action)
        {
            var type = typeof(T);
            if (!_subscribers.ContainsKey(type))
            {
                _subscribers[type] = new List<Action<object>>();
            }
            // Wrapping each handler to take object lets all lists share one element type.
            _subscribers[type].Add((object o) => action((T)o));
        }

        /// <summary>
        /// Looks up typeof(T), not the runtime type, and runs handlers in subscription order on the
        /// caller's thread.
        /// </summary>
        public static void Publish<T>(T message)
        {
            var type = typeof(T);
            if (_subscribers.ContainsKey(type))
            {
                foreach (var action in _subscribers[type])
                {
                    action(message!);
                }
            }
        }
    }
}
