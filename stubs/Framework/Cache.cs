// Stands in for the GALREVAN framework, which can't be had here: the members that the library calls.
using GALREVAN.Framework.Cache;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        /// <summary>
        /// Returns what is stored under the key, or runs the factory and stores its result.
        /// </summary>
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);

        /// <summary>
        /// Removes the key; a key that ends in '*' removes every key that starts with what stands before it.
        /// </summary>
        Task Remove(string key);
    }

    /// <summary>
    /// Keeps the entries in the memory of this process.
    /// </summary>
    public class MemoryCacheService : ICacheService
    {
        private readonly ConcurrentDictionary<string, object> _entries = new ConcurrentDictionary<string, object>();

        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
        {
            if (_entries.TryGetValue(key, out var value))
            {
                return (T)value;
            }

            var created = await factory();
            _entries[key] = created;
            return created;
        }

        public Task Remove(string key)
        {
            var prefix = key.EndsWith('*') ? key.Substring(0, key.Length - 1) : null;
            foreach (var entry in _entries.Keys.Where(x => prefix == null ? x == key : x.StartsWith(prefix, StringComparison.Ordinal)))
            {
                _entries.TryRemove(entry, out _);
            }

            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.Framework.Cache.Integrations
{
    public static class CacheServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the in-memory cache as the one ICacheService.
        /// </summary>
        public static IServiceCollection RegisterCacheComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddSingleton<ICacheService, MemoryCacheService>();
        }
    }
}
