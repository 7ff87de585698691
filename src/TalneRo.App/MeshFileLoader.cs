/*
 * Loads STL and PLY mesh files and caches the results in a shared dictionary of weak references,
 * keyed by full path, size and last write time. Cache reads and writes share one lock, but loading
 * runs outside it, so two threads can load the same file at once and the later write replaces the
 * earlier entry. A missing or unsupported file, or any exception, gives null.
 */
namespace TalneRo.App
{
    internal static class MeshFileLoader
    {
        /// <summary>
        /// When more than 32 entries remain after an insert, keys are removed from the start of the
        /// dictionary's enumeration until 32 are left.
        /// </summary>
        private const int MaximumCacheEntries = 32;
        private static readonly object CacheSync = new();
        /// <summary>
        /// Weak references let unused meshes be collected; entries whose target is gone are removed
        /// on the next insert.
        /// </summary>
        private static readonly Dictionary<MeshCacheKey, WeakReference<MeshLoadResult>> Cache = new();

        public static bool IsSupported(string filePath)
        {
            // Lowercasing makes the check case-insensitive, so "Part.STL" gives ".stl" and is
            // supported.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension is ".stl" or ".ply";
        }

        public static MeshLoadResult? TryLoad(string filePath)
        {
            try
            {
                var normalizedPath = Path.GetFullPath(filePath);
                var fileInfo = new FileInfo(normalizedPath);
                if (!fileInfo.Exists)
                {
                    return null;
                }

                // Uppercasing merges paths that differ only in case; a changed size or write time
                // gives a new key, so an edited file misses the cache.
                var cacheKey = new MeshCacheKey(
                    normalizedPath.ToUpperInvariant(),
                    fileInfo.Length,
                    fileInfo.LastWriteTimeUtc.Ticks);
                lock (CacheSync)
                {
                    // A hit needs both the key and a still-live target.
                    if (Cache.TryGetValue(cacheKey, out var cachedReference)
                        && cachedReference.TryGetTarget(out var cachedResult))
                    {
                        return cachedResult;
                    }
                }

                var extension = fileInfo.Extension.ToLowerInvariant();
                var result = extension switch
                {
                    ".stl" => StlMeshLoader.TryLoad(normalizedPath) is { } stlGeometry
                        ? new MeshLoadResult(stlGeometry, null, null)
                        : null,
                    ".ply" => PlyMeshLoader.TryLoad(normalizedPath),
                    _ => null
                };
                if (result is null)
                {
                    return null;
                }

                // Freezing makes the mesh and atlas read-only, so WPF allows the shared cached
                // result to be used from any thread.
                if (result.Mesh.CanFreeze && !result.Mesh.IsFrozen)
                {
                    result.Mesh.Freeze();
                }

                if (result.FaceColorAtlas is { CanFreeze: true, IsFrozen: false } atlas)
                {
                    atlas.Freeze();
                }

                lock (CacheSync)
                {
                    // Other versions of the same path and dead references are dropped; ToArray
                    // copies the keys first, because removing entries while enumerating the
                    // dictionary would throw.
                    foreach (var staleKey in Cache
                        .Where(entry => entry.Key.NormalizedPath == cacheKey.NormalizedPath || !entry.Value.TryGetTarget(out _))
                        .Select(entry => entry.Key)
                        .ToArray())
                    {
                        Cache.Remove(staleKey);
                    }
                    Cache[cacheKey] = new WeakReference<MeshLoadResult>(result);
                    while (Cache.Count > MaximumCacheEntries)
                    {
                        Cache.Remove(Cache.Keys.First());
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Value equality over all three fields makes a key match only the same path, size and
        /// write time.
        /// </summary>
        private readonly record struct MeshCacheKey(string NormalizedPath, long Length, long LastWriteTimeUtcTicks);
    }
}
