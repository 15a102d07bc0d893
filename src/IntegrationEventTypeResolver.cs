/*
 * Maps a stored event type name to a concrete IntegrationEvent CLR type by scanning the assemblies
 * loaded in the current AppDomain. Each result is cached per name in a process-wide
 * ConcurrentDictionary. An unmatched name throws FakeException and is not cached, so it is
 * searched again on the next call.
 */
using Fake.EventBus.Distributed;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace Fake.EventBus.Messaging;

internal static class IntegrationEventTypeResolver
{
    private static readonly ConcurrentDictionary<string, Type> Cache = new();

    public static Type Resolve(string eventTypeName)
    {
        return Cache.GetOrAdd(eventTypeName, static name =>
        {
            // Example: "A.B.OrderPaid" gives the short name "OrderPaid", which is used only by the
            // fallback scan.
            var shortName = name.Contains('.') ? name.Split('.').Last() : name;
            // First pass: an exact full-name lookup across assemblies that accepts only
            // non-abstract IntegrationEvent types.
            var exact = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(name, throwOnError: false, ignoreCase: false))
                .FirstOrDefault(t => t is not null && typeof(IntegrationEvent).IsAssignableFrom(t) && !t.IsAbstract);
            if (exact is not null)
            {
                return exact;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type? type = null;
                try
                {
                    type = assembly.GetType(name, throwOnError: false, ignoreCase: false);
                    if (type is null || !typeof(IntegrationEvent).IsAssignableFrom(type))
                    {
                        // Fallback: scans loadable types for a non-abstract IntegrationEvent whose
                        // full or bare name matches. The first assembly with a match wins, so
                        // equal short names in different namespaces resolve to whichever is found
                        // first.
                        type = GetLoadableTypes(assembly).FirstOrDefault(t =>
                            typeof(IntegrationEvent).IsAssignableFrom(t) && !t.IsAbstract
                            && (t.FullName == name || t.Name == shortName));
                    }
                }
                catch (ReflectionTypeLoadException)
                {
                    continue;
                }

                if (type is not null && typeof(IntegrationEvent).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    return type;
                }
            }

            throw new FakeException("非法的事件类型：" + name);
        });
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Types that failed to load appear as null entries and are dropped, which lets the
            // rest of a partly loadable assembly still be searched.
            return exception.Types.Where(static t => t is not null)!;
        }
    }
}
