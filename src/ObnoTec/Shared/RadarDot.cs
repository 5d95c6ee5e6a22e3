/*
 * Gives a creature a red marker for the map radar. AddTo stores the logger and attaches the
 * component to a prefab. At Start the component either defers to an authored MapDot child that has
 * a renderer, disabling itself, or builds its own dot object and moves it above the creature every
 * LateUpdate. The mesh and material are built once and shared by all dots, and enabling, disabling
 * or destroying the component shows, hides or destroys its dot.
 */
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace ObnoTec.Shared;

internal sealed class RadarDot : MonoBehaviour
{
    private const string ObjectName = "MapDot";

    private const string LayerName = "MapRadar";

    private const int FallbackLayer = 14;

    private const string ShaderName = "HDRP/Unlit";

    internal const float HeightAboveFloor = 0.5f;

    private static Mesh _sphere;

    private static Material _material;

    private static bool _unavailableLogged;

    private static ManualLogSource _log;

    private static readonly Vector3 Size = new(1.2f, 0.2f, 1.2f);

    private static readonly Color Red = new(0.9f, 0.1f, 0.1f, 1f);

    private Transform _dot;

    private NavMeshAgent _agent;

    internal static void AddTo(GameObject prefab, ManualLogSource log)
    {
        _log = log;
        PrefabPrep.GetOrAddComponent<RadarDot>(prefab);
    }

    internal static void LowerAuthored(GameObject prefab)
    {
        var transform = prefab.transform.Find(ObjectName);
        if (transform == null)
        {
            return;
        }

        var scaleY = prefab.transform.lossyScale.y;
        var localPosition = transform.localPosition;
        // Divides by the prefab's world Y scale so the dot lands HeightAboveFloor world units up:
        // at scale 2 the local height is 0.25; a zero or negative scale falls back to 1.
        localPosition.y = HeightAboveFloor / (scaleY > 0f ? scaleY : 1f);
        transform.localPosition = localPosition;
    }

    internal static void Hide(GameObject creature)
    {
        if (creature.GetComponent<RadarDot>() is { } dot)
        {
            dot.enabled = false;
        }
    }

    private void Start()
    {
        var authored = transform.Find(ObjectName);
        var existing = authored != null && authored.GetComponent<Renderer>() != null;
        var material = existing ? null : DotMaterial();
        if (material == null)
        {
            // An authored dot with a renderer, or no usable shader, leaves this
            // component disabled.
            enabled = false;
            return;
        }

        _agent = GetComponent<NavMeshAgent>();
        // NameToLayer returns -1 when the layer is not defined, which selects FallbackLayer.
        var unlitLayer = LayerMask.NameToLayer(LayerName);
        // The dot is never parented to the creature, so it takes no rotation or scale from it;
        // Follow sets its world position, and OnDestroy has to remove it separately.
        var dotObject = new GameObject(ObjectName)
        {
            layer = unlitLayer >= 0 ? unlitLayer : FallbackLayer
        };
        var filter = dotObject.AddComponent<MeshFilter>();
        filter.sharedMesh = SphereMesh();
        var dotRenderer = dotObject.AddComponent<MeshRenderer>();
        dotRenderer.sharedMaterial = material;
        dotRenderer.shadowCastingMode = ShadowCastingMode.Off;
        dotRenderer.receiveShadows = false;
        _dot = dotObject.transform;
        _dot.localScale = Size;
        Follow();
    }

    private void LateUpdate()
    {
        if (_dot != null)
        {
            Follow();
        }
    }

    private void OnEnable()
    {
        if (_dot != null)
        {
            _dot.gameObject.SetActive(true);
        }
    }

    private void OnDisable()
    {
        if (_dot != null)
        {
            _dot.gameObject.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (_dot != null)
        {
            Destroy(_dot.gameObject);
        }
    }

    private void Follow()
    {
        var baseOffset = _agent != null ? _agent.baseOffset : 0f;
        // Subtracts the agent's baseOffset so the height is measured from the point the agent
        // offsets from: with baseOffset 0.3 the dot sits 0.2 above the transform, and without an
        // agent it sits 0.5 above.
        _dot.position = transform.position + (Vector3.up * (HeightAboveFloor - baseOffset));
    }

    private static Material DotMaterial()
    {
        if (_material != null)
        {
            return _material;
        }

        // Shader.Find is tried first; if it returns null, every loaded Shader object is scanned by
        // name.
        var shader = Shader.Find(ShaderName) ?? LoadedShader();
        if (shader == null)
        {
            // The flag is static, so the warning is logged once for all dots, while each later
            // Start still retries the lookup because _material stays null.
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                _log?.LogWarning($"[RadarDot] Shader '{ShaderName}' was not found; this creature shows no radar dot.");
            }

            return null;
        }

        _material = new Material(shader)
        {
            name = "ZENRIRIXRadarDot",
            hideFlags = HideFlags.HideAndDontSave
        };
        _material.SetColor("_UnlitColor", Red);
        // _UnlitColor is always set; _Color only when the shader exposes it.
        if (_material.HasProperty("_Color"))
        {
            _material.SetColor("_Color", Red);
        }

        return _material;
    }

    private static Shader LoadedShader()
    {
        var shaders = Resources.FindObjectsOfTypeAll<Shader>();
        for (var index = 0; index < shaders.Length; index++)
        {
            var candidate = shaders[index];
            if (candidate != null && candidate.name == ShaderName)
            {
                return candidate;
            }
        }

        return null;
    }

    // One unit sphere shared by every dot; non-uniform scale shapes it.
    private static Mesh SphereMesh()
    {
        if (_sphere != null)
        {
            return _sphere;
        }

        // Only the temporary GameObject is destroyed, not the shared mesh kept in _sphere;
        // deactivating it keeps it inert until Destroy takes effect at the end of the frame.
        var primitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        primitive.SetActive(false);
        _sphere = primitive.GetComponent<MeshFilter>().sharedMesh;
        Destroy(primitive);
        return _sphere;
    }
}
