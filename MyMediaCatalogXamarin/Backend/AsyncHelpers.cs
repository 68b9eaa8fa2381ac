/*
 * Runs an async method to its end from synchronous code, such as a property getter.
 */
using System;
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public static class AsyncHelpers
    {
        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}
