using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Plugin start-up helpers: netcode RPC registration and asset bundle loading.
    /// </summary>
    internal static class PluginBoot
    {
        /// <summary>
        /// Process-wide, so a second call from any plugin instance does nothing.
        /// </summary>
        private static bool _netcodeInitialized;

        /// <summary>
        /// Runs every <c>RuntimeInitializeOnLoadMethod</c> static declared in the plugin assembly,
        /// once per process, so the netcode RPC handlers get registered. One failure does not stop
        /// the rest of the scan.
        /// </summary>
        internal static void InitializeNetcodeRpcs(Assembly assembly, ManualLogSource log)
        {
            if (_netcodeInitialized)
            {
                return;
            }

            // Set before scanning, so a scan that throws is not retried on a later call.
            _netcodeInitialized = true;
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // The types that did load are still scanned; the ones that did not are null and
                // are skipped below.
                types = exception.Types;
            }

            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch
                {
                    // A type that did not load, or whose members cannot be resolved, is skipped.
                    continue;
                }

                for (int j = 0; j < methods.Length; j++)
                {
                    MethodInfo method = methods[j];
                    // Only methods marked RuntimeInitializeOnLoadMethod run.
                    if (method.GetCustomAttributes(
                            typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        // Invoked with no instance and no arguments, so each marked method must be
                        // static and parameterless.
                        method.Invoke(null, null);
                    }
                    catch (Exception exception)
                    {
                        // One failed registration must not stop the rest.
                        log?.LogWarning(
                            "[NetcodeInit] " + type.Name + "." + method.Name + " failed: " +
                            exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Loads an .assetbundle that sits next to the plugin DLL. Returns null with a logged
        /// reason instead of throwing, so the caller decides whether the mod degrades gracefully.
        /// </summary>
        internal static AssetBundle LoadBundle(Assembly assembly, string fileName, ManualLogSource log)
        {
            // A null or empty directory is reported here rather than combined into a path relative
            // to the working directory.
            string directory = Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(directory))
            {
                log?.LogError("[Bundle] Could not resolve the plugin assembly directory.");
                return null;
            }

            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
            {
                log?.LogError("[Bundle] Missing asset bundle: " + path);
                return null;
            }

            // LoadFromFile returns null instead of throwing when the file cannot be loaded as a
            // bundle.
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                log?.LogError("[Bundle] AssetBundle.LoadFromFile returned null for " + path + ".");
            }

            return bundle;
        }

        /// <summary>
        /// Loads an asset by its bare name, then by scanning the bundle's asset paths for one that
        /// ends in <paramref name="pathEnding"/> or has the same file name. Returns null when
        /// neither finds a match.
        /// </summary>
        internal static T LoadBundleAsset<T>(
            AssetBundle bundle, string shortName, string pathEnding) where T : Object
        {
            // The bare name is tried first; the scan below runs only when it misses.
            T asset = bundle.LoadAsset<T>(shortName);
            if (asset != null)
            {
                return asset;
            }

            // Unity reports asset paths in lower case, so the comparisons below ignore case.
            string[] assetNames = bundle.GetAllAssetNames();
            for (int i = 0; i < assetNames.Length; i++)
            {
                // Backslashes become '/' so that a pathEnding written with '/' matches. Loading
                // still uses the name as the bundle reported it.
                string assetPath = assetNames[i].Replace('\\', '/');
                string fileName = Path.GetFileNameWithoutExtension(assetPath);
                // For example, shortName "Foo" and pathEnding "prefabs/foo.prefab" each match
                // "assets/mod/prefabs/foo.prefab".
                if (!assetPath.EndsWith(pathEnding, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(fileName, shortName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                asset = bundle.LoadAsset<T>(assetNames[i]);
                // A match holding no asset of type T is skipped and the scan continues; the first
                // loadable match wins.
                if (asset != null)
                {
                    return asset;
                }
            }

            return null;
        }

        /// <summary>Dumps every asset path in a bundle; used when a lookup misses.</summary>
        internal static void DumpBundleAssets(AssetBundle bundle, ManualLogSource log)
        {
            // A null bundle logs nothing.
            if (bundle == null)
            {
                return;
            }

            string[] assetNames = bundle.GetAllAssetNames();
            for (int i = 0; i < assetNames.Length; i++)
            {
                log?.LogError("  - " + assetNames[i]);
            }
        }
    }

    /// <summary>
    /// Persistent host object that forwards application quit and its own destruction to its
    /// <see cref="PluginLifetime"/>.
    /// </summary>
    internal sealed class PluginHost : MonoBehaviour
    {
        private PluginLifetime _lifetime;

        /// <summary>
        /// Creates a hidden, DontDestroyOnLoad GameObject carrying this component, with the given
        /// lifetime attached.
        /// </summary>
        internal static PluginHost Create(string objectName, PluginLifetime lifetime)
        {
            var host = new GameObject(objectName);
            // HideAndDontSave keeps the object out of the hierarchy, saved scenes and unused-asset
            // unloads. DontDestroyOnLoad keeps it across scene loads.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            PluginHost component = host.AddComponent<PluginHost>();
            // Assigned after AddComponent, so _lifetime is still null during Awake and OnEnable.
            // Neither hook is defined here.
            component._lifetime = lifetime;
            return component;
        }

        /// <summary>
        /// Unity sends OnApplicationQuit before destroying objects at quit, so OnHostDestroyed sees
        /// the quitting flag and reports AfterHostStart.
        /// </summary>
        private void OnApplicationQuit()
        {
            _lifetime.MarkApplicationQuitting();
        }

        private void OnDestroy()
        {
            _lifetime.OnHostDestroyed();
        }
    }

    /// <summary>Why a session is being torn down.</summary>
    internal enum TeardownReason
    {
        /// <summary>
        /// The host was destroyed after the application began quitting.
        /// </summary>
        AfterHostStart,
        /// <summary>
        /// The host was destroyed while the application was not quitting.
        /// </summary>
        HostDestroyedMidSession,
        /// <summary>
        /// The plugin was destroyed before MarkHostActivated was called.
        /// </summary>
        PluginDestroyedWithoutActiveHost
    }

    /// <summary>What a plugin destroy led to.</summary>
    internal enum PluginDestroyAction
    {
        /// <summary>
        /// A repeat destroy, or teardown had already run.
        /// </summary>
        Nothing,
        /// <summary>
        /// Teardown ran on this call.
        /// </summary>
        TearDown,
        /// <summary>
        /// Only the warning was logged.
        /// </summary>
        WarnHostAlive,
        /// <summary>
        /// The application is quitting, so teardown is left to the host's destroy.
        /// </summary>
        HostOwnsShutdown
    }

    /// <summary>
    /// The destroy bookkeeping behind <see cref="PluginHost"/>, kept separate from the Unity
    /// lifecycle hooks. A plugin destroy before the host was activated tears the session down;
    /// one during application quit leaves shutdown to the host; any other one only warns.
    /// A host destroy always tears down. Teardown runs at most once.
    /// </summary>
    internal sealed class PluginLifetime
    {
        private readonly string _hostName;
        private readonly string _staysActive;
        private readonly Action<TeardownReason> _teardown;
        private readonly Action<string> _warn;
        private bool _hostActivated;
        private bool _applicationQuitting;
        private bool _pluginDestroyed;

        /// <summary>
        /// teardown may be null. warn must not be, because a plugin destroy after activation calls
        /// it directly.
        /// </summary>
        internal PluginLifetime(
            string hostName, string staysActive, Action<TeardownReason> teardown, Action<string> warn)
        {
            _hostName = hostName;
            _staysActive = staysActive;
            _teardown = teardown;
            _warn = warn;
        }

        internal bool TornDown { get; private set; }

        /// <summary>Call once the host has been activated.</summary>
        internal void MarkHostActivated()
        {
            _hostActivated = true;
        }

        /// <summary>
        /// Marks the application as quitting; a later plugin destroy is then part of shutdown.
        /// </summary>
        internal void MarkApplicationQuitting()
        {
            _applicationQuitting = true;
        }

        /// <summary>
        /// Only the first call is acted on; later calls and calls after teardown return Nothing.
        /// frame is used only in the warning text.
        /// </summary>
        internal PluginDestroyAction OnPluginDestroyed(int frame)
        {
            if (TornDown || _pluginDestroyed)
            {
                return PluginDestroyAction.Nothing;
            }

            _pluginDestroyed = true;
            // Checked before the quit flag, so a plugin destroyed during quit with no activated
            // host still tears down here.
            if (!_hostActivated)
            {
                TearDown(TeardownReason.PluginDestroyedWithoutActiveHost);
                return PluginDestroyAction.TearDown;
            }

            if (_applicationQuitting)
            {
                return PluginDestroyAction.HostOwnsShutdown;
            }

            _warn(WarningText(_hostName, frame, _staysActive));
            return PluginDestroyAction.WarnHostAlive;
        }

        /// <summary>
        /// Tears down whether or not the plugin was destroyed; quitting only decides the reason.
        /// </summary>
        internal void OnHostDestroyed()
        {
            TearDown(_applicationQuitting
                ? TeardownReason.AfterHostStart
                : TeardownReason.HostDestroyedMidSession);
        }

        /// <summary>
        /// The warning logged when the plugin is destroyed while the host is still alive.
        /// </summary>
        internal static string WarningText(string hostName, int frame, string staysActive)
        {
            return "The plugin component's GameObject was destroyed mid-session " +
                "(frame=" + frame + "; BepInEx [Chainloader] HideManagerGameObject is false). " +
                "'" + hostName + "' is alive, so nothing was torn down: " + staysActive + ".";
        }

        private void TearDown(TeardownReason reason)
        {
            if (TornDown)
            {
                return;
            }

            // Set before the callback runs, so a re-entrant or throwing teardown still counts as
            // done and never runs twice.
            TornDown = true;
            _teardown?.Invoke(reason);
        }
    }

    /// <summary>
    /// Prefab-tuning helpers: deterministic network hash assignment, exact-name child lookup,
    /// tag and layer setting with a ScanNode/Enemies fallback, and owned AudioSource children.
    /// </summary>
    internal static class PrefabPrep
    {
        internal static T GetOrAddComponent<T>(GameObject target) where T : Component
        {
            T component = target.GetComponent<T>();
            return component != null ? component : target.AddComponent<T>();
        }

        /// <summary>
        /// Depth-first search that checks parent itself first and returns the first match in child
        /// order.
        /// </summary>
        internal static Transform FindChildRecursive(
            Transform parent, string name, bool ignoreCase = false)
        {
            if (parent == null)
            {
                return null;
            }

            StringComparison comparison = ignoreCase
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (string.Equals(parent.name, name, comparison))
            {
                return parent;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform match = FindChildRecursive(parent.GetChild(i), name, ignoreCase);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Assigns NGO's <c>GlobalObjectIdHash</c> from <paramref name="seed"/>: the first four
        /// bytes of the MD5 of its UTF-8 bytes, read as a uint32. Every client must derive the
        /// same hash from the same seed, or remote clients cannot instantiate the prefab.
        /// </summary>
        internal static bool AssignNetworkHash(
            GameObject prefab, string seed, ManualLogSource log)
        {
            try
            {
                // The NetworkObject is added first and stays on the prefab even when the hash
                // cannot be assigned.
                NetworkObject network = GetOrAddComponent<NetworkObject>(prefab);
                uint hash;
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    // BitConverter reads the first four digest bytes in the machine's byte order.
                    // Two seeds whose digests share those four bytes get the same hash.
                    hash = BitConverter.ToUInt32(
                        md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed)), 0);
                }

                // A settable property is preferred. Otherwise the field itself is written, or else
                // the auto-property's backing field.
                PropertyInfo property = typeof(NetworkObject).GetProperty(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(network, hash, null);
                    return true;
                }

                FieldInfo field = typeof(NetworkObject).GetField(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                    typeof(NetworkObject).GetField(
                        "<GlobalObjectIdHash>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null)
                {
                    log?.LogWarning(
                        "[NetworkHash] NetworkObject has no writable GlobalObjectIdHash; " +
                        "the hash for '" + seed + "' was not assigned.");
                    return false;
                }

                field.SetValue(network, hash);
                return true;
            }
            catch (Exception exception)
            {
                // Any reflection or hashing exception is logged and reported as false rather than
                // thrown.
                log?.LogWarning(
                    "[NetworkHash] Could not assign the hash for '" + seed + "': " +
                    exception.Message);
                return false;
            }
        }

        internal static void TrySetTag(GameObject target, string tag, ManualLogSource log = null)
        {
            try
            {
                // Unity throws when the tag is not defined, and the object then keeps its current
                // tag. A null target also ends up in the catch.
                target.tag = tag;
            }
            catch (Exception exception)
            {
                log?.LogWarning(
                    "[Tag] Tag '" + tag + "' is unavailable for '" +
                    (target != null ? target.name : "null") + "': " + exception.Message);
            }
        }

        internal static void TrySetLayer(GameObject target, string layerName, ManualLogSource log = null)
        {
            if (target == null)
            {
                return;
            }

            // NameToLayer returns -1 for a name that is not defined.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                layer = ResolveLayerFallback(layerName);
            }

            // Unity has 32 layers, numbered 0 to 31.
            if (layer >= 0 && layer <= 31)
            {
                target.layer = layer;
                return;
            }

            // An unresolved layer leaves the object on the layer it already has.
            log?.LogWarning(string.Format(
                "[Layer] Layer '{0}' unresolved; '{1}' stays on layer {2}.",
                layerName, target.name, target.layer));
        }

        /// <summary>
        /// Gives fixed indices for these two names when they are not registered. Any other name
        /// gives -1, the same miss value as NameToLayer.
        /// </summary>
        internal static int ResolveLayerFallback(string layerName)
        {
            if (string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
            {
                return 22;
            }

            if (string.Equals(layerName, "Enemies", StringComparison.OrdinalIgnoreCase))
            {
                return 19;
            }

            return -1;
        }

        internal static AudioSource GetOrCreateAudioSource(
            Transform parent, string childName, Vector3 localPosition)
        {
            // Transform.Find with a plain name searches direct children only.
            Transform child = parent.Find(childName);
            if (child == null)
            {
                child = new GameObject(childName).transform;
                child.SetParent(parent, false);
                // An existing child keeps its position; localPosition applies only to a newly
                // created child.
                child.localPosition = localPosition;
            }

            AudioSource source = GetOrAddComponent<AudioSource>(child.gameObject);
            // These settings are reapplied on every call: no autoplay, fully 3D, and rolloff
            // between 2 and 35 units.
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 35f;
            return source;
        }

    }
}
