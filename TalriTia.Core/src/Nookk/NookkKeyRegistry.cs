using System.Collections.Concurrent;

namespace TalriTia.Core.Nookk;

/// <summary>
/// The NOOKK verdict of each connected key, by device path (ignoring case). The services read and
/// write it from thread-pool work; every enumeration prunes the keys that are gone.
/// </summary>
public static class NookkKeyRegistry
{
    private static readonly ConcurrentDictionary<string, NookkKeyStatus> Statuses =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null when the key has no verdict yet.</summary>
    public static NookkKeyStatus? Get(string path) =>
        Statuses.TryGetValue(path, out var status) ? status : null;

    public static void Set(string path, NookkKeyStatus status) => Statuses[path] = status;

    /// <summary>Forgets every key whose path is not among the present ones.</summary>
    public static void Prune(IEnumerable<string> presentPaths)
    {
        var present = new HashSet<string>(presentPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in Statuses.Keys)
        {
            if (!present.Contains(path))
                Statuses.TryRemove(path, out _);
        }
    }
}
