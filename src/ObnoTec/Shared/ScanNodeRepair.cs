using System;
using BepInEx.Logging;
using UnityEngine;

namespace ObnoTec.Shared;

/// <summary>
/// Settings for one creature's scan node. A default value gives zero ranges and a zero-size
/// collider.
/// </summary>
internal struct ScanNodeSpec
{
    internal string LogTag { get; set; }

    internal string HeaderText { get; set; }

    internal int MaxRange { get; set; }

    internal int MinRange { get; set; }

    internal Vector3 LocalPosition { get; set; }

    internal bool RepositionExisting { get; set; }

    internal bool ResetRotationAndScale { get; set; }

    internal Vector3 ColliderSize { get; set; }

    internal bool KinematicBody { get; set; }
}

internal static class ScanNodeRepair
{
    private const string NodeName = "ScanNode";

    private const string LayerName = "ScanNode";

    private const string TagName = "DoNotSet";

    private static bool _loggedLayer;

    // Ordinary monsters: one labelled scan node.
    internal static void Ensure(GameObject root, ScanNodeSpec spec, ManualLogSource log)
    {
        var node = EnsureUnlabelled(root, spec, log, out _);
        node.headerText = spec.HeaderText;
        // Clears any authored subtext.
        node.subText = string.Empty;
        node.maxRange = spec.MaxRange;
        node.minRange = spec.MinRange;
    }

    // Keeps a single scan node without text; callers label it.
    internal static ScanNodeProperties EnsureUnlabelled(GameObject root, ScanNodeSpec spec,
        ManualLogSource log, out bool created)
    {
        // Prefer a node with a valid creatureScanID, then one named "ScanNode".
        ScanNodeProperties node = null;
        // Inactive nodes are included, so disabled duplicates are found and retired too.
        var all = root.GetComponentsInChildren<ScanNodeProperties>(true);
        for (var index = 0; index < all.Length; index++)
        {
            var candidate = all[index];
            var candidateValid = candidate.creatureScanID >= 0;
            var nodeValid = node != null && node.creatureScanID >= 0;
            var candidatePreferred = string.Equals(((Component)candidate).gameObject.name, NodeName, StringComparison.Ordinal);
            var nodePreferred = node != null && string.Equals(((Component)node).gameObject.name, NodeName, StringComparison.Ordinal);
            // A nonnegative creatureScanID outranks the name. Among equal candidates, the first
            // found in hierarchy order wins. For example, an unnamed node with a valid ID beats an
            // invalid one named ScanNode.
            if (node == null ||
                (candidateValid && !nodeValid) ||
                (candidateValid == nodeValid && candidatePreferred && !nodePreferred))
            {
                node = candidate;
            }
        }

        if (all.Length > 1)
        {
            log?.LogWarning($"[{spec.LogTag}] Found {all.Length} scan nodes; retiring every duplicate.");
        }

        for (var index = 0; index < all.Length; index++)
        {
            if (all[index] != node)
            {
                Retire(all[index], node, root);
            }
        }

        // Without any node component, an existing child named ScanNode is reused. Only a freshly
        // built child gets LocalPosition, unless RepositionExisting is set.
        var child = node != null ? node.transform : root.transform.Find(NodeName);
        if (child == null)
        {
            child = new GameObject(NodeName).transform;
            child.SetParent(root.transform, false);
            child.localPosition = spec.LocalPosition;
        }

        if (spec.RepositionExisting)
        {
            child.localPosition = spec.LocalPosition;
        }

        if (spec.ResetRotationAndScale)
        {
            child.localRotation = Quaternion.identity;
            child.localScale = Vector3.one;
        }

        // Re-assert the canonical name.
        child.gameObject.name = NodeName;

        PrefabPrep.TrySetTag(child.gameObject, TagName);
        PrefabPrep.TrySetLayer(child.gameObject, LayerName);

        // Activate the node and every parent up to the root.
        for (var active = child; active != null; active = active.parent)
        {
            active.gameObject.SetActive(true);
            if (active == root.transform)
            {
                break;
            }
        }

        // Logged once per process, under the first caller's LogTag.
        if (!_loggedLayer)
        {
            _loggedLayer = true;
            log?.LogInfo(
                $"[{spec.LogTag}] Scan node layer resolved to {child.gameObject.layer} " +
                $"(NameToLayer(\"{LayerName}\")={LayerMask.NameToLayer(LayerName)}, " +
                $"fallback {PrefabPrep.ResolveLayerFallback(LayerName)}); active={child.gameObject.activeInHierarchy}.");
        }

        var collider = PrefabPrep.GetOrAddComponent<BoxCollider>(child.gameObject);
        collider.enabled = true;
        collider.isTrigger = true;
        collider.center = Vector3.zero;
        collider.size = spec.ColliderSize;

        // Kinematic, so it never simulates.
        if (spec.KinematicBody)
        {
            var rigidbody = PrefabPrep.GetOrAddComponent<Rigidbody>(child.gameObject);
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            rigidbody.detectCollisions = true;
        }

        // True only when no ScanNodeProperties existed anywhere under the root. The collider and
        // body are set up before the component is added.
        created = node == null;
        if (created)
        {
            node = child.gameObject.AddComponent<ScanNodeProperties>();
        }

        node.requiresLineOfSight = true;
        node.nodeType = 1;
        return node;
    }

    // Applies the range to every scan node under the root.
    internal static void SetMaxRange(GameObject root, int maxRange)
    {
        // Inactive nodes are included.
        foreach (var node in root.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            node.maxRange = maxRange;
        }
    }

    // A node on the root's object, or on the kept node's object or one above it, loses only its component;
    // a dedicated node object is deactivated, its colliders disabled, and removed.
    private static void Retire(ScanNodeProperties extra, ScanNodeProperties preferred, GameObject root)
    {
        if (extra == null)
        {
            return;
        }

        // Destroying the root's object, the kept node's object or an object above it would take the
        // keeper with it, so only the extra component is removed.
        if (extra.gameObject == root ||
            preferred != null && preferred.transform.IsChildOf(extra.transform))
        {
            Remove(extra, root);
            return;
        }

        var owner = extra.gameObject;
        // Destroy is deferred to the end of the frame, so the object is deactivated and its
        // colliders disabled first. This stops it from acting in the meantime.
        owner.SetActive(false);
        var colliders = owner.GetComponents<Collider>();
        for (var index = 0; index < colliders.Length; index++)
        {
            colliders[index].enabled = false;
        }

        Remove(owner, root);
    }

    // Outside a valid scene the object is destroyed immediately.
    private static void Remove(UnityEngine.Object target, GameObject root)
    {
        // Destroy cannot be used on a prefab asset that has no valid scene. In that case
        // DestroyImmediate is called with asset destruction allowed.
        if (root.scene.IsValid())
        {
            UnityEngine.Object.Destroy(target);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(target, true);
        }
    }
}
