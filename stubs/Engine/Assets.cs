// Stand-in for UnityEngine's AssetBundle and TextAsset: the bundle is a JSON file only this stand-in reads.
//
// The file is one object: asset path -> asset. Every asset has "type" (a type name, UnityEngine's
// short) and may have "name" (else the file name). A GameObject asset is an object spec: name,
// layer, tag, active, pos, rot (Euler degrees), scale, components [{type, values}], children [...].
// "values" set fields or properties by name; "@name" refers to another asset, "#A/B" to the object
// at that path in the same prefab ("#" its root). AnimationClip: length, loop, curves [{path, prop
// (m_LocalPosition.x .. m_LocalRotation.w), keys [[t, v] linear, or [t, v, in, out]]}]. Shader and
// Material: props {name: number, [r, g, b, a], "@texture" or null}, a material's "shader" by reference.
// TextAsset: text, a string or inline JSON. Any other type: values.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public sealed class TextAsset : Object
	{
		public string text { get; internal set; }
	}

	public class AssetBundle : Object
	{
		readonly Dictionary<string, JsonObject> _entries = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
		// Each asset is built once; later loads return the same object, as in Unity.
		readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

		/// <summary>Null when the file is missing or not a bundle, as in Unity.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			try
			{
				var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
				foreach (var pair in (JsonObject)Json.Parse(File.ReadAllText(path)))
					bundle._entries[pair.Key] = (JsonObject)pair.Value;
				return bundle;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>Asset paths in lower case, as Unity reports them.</summary>
		public string[] GetAllAssetNames() => new List<string>(_entries.Keys).ConvertAll(path => path.ToLowerInvariant()).ToArray();

		/// <summary>The asset at this path or with this name (case ignored) that is a T; null when absent.</summary>
		public T LoadAsset<T>(string name) where T : Object => Load(name, typeof(T)) as T;

		Object Load(string name, Type type)
		{
			foreach (var pair in _entries)
				if ((string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase) || string.Equals(NameOf(pair.Key, pair.Value), name, StringComparison.OrdinalIgnoreCase))
					&& type.IsAssignableFrom(Json.TypeNamed((string)pair.Value["type"])))
					return Build(pair.Key, pair.Value);
			return null;
		}

		static string NameOf(string path, JsonObject entry) =>
			entry.TryGetValue("name", out var name) ? (string)name : Path.GetFileNameWithoutExtension(path);

		Object Build(string path, JsonObject entry)
		{
			if (_loaded.TryGetValue(path, out var done)) return done;
			Type type = Json.TypeNamed((string)entry["type"]);
			var pending = new List<(object, JsonObject)>();
			Object asset;
			if (type == typeof(GameObject))
			{
				asset = Prefab(entry, pending);
				((GameObject)asset).MarkAsAsset();
			}
			else if (type == typeof(Material))
				asset = new Material((Shader)Reference((string)entry["shader"], typeof(Shader), null));
			else asset = (Object)Activator.CreateInstance(type, true);
			asset.name = NameOf(path, entry);
			_loaded[path] = asset;

			switch (asset)
			{
				case GameObject root:
					foreach (var (target, values) in pending)
						Json.Fill(target, values, (r, t) => Reference(r, t, root), false);
					break;
				case AnimationClip clip:
					clip.length = (float)(double)entry["length"];
					clip.Loop = entry.TryGetValue("loop", out var loop) && (bool)loop;
					if (entry.TryGetValue("curves", out var curves))
						foreach (JsonObject c in (List<object>)curves)
							clip.Curves.Add(((string)c["path"], (string)c["prop"], Curve((List<object>)c["keys"])));
					break;
				case Shader shader:
					foreach (var pair in Props(entry)) shader.Properties.Values[Shader.PropertyToID(pair.Key)] = pair.Value;
					break;
				case Material material:
					foreach (var pair in Props(entry))
						switch (pair.Value)
						{
							case float f: material.SetFloat(pair.Key, f); break;
							case Color c: material.SetColor(pair.Key, c); break;
							default: material.SetTexture(pair.Key, (Texture)pair.Value); break;
						}
					break;
				case TextAsset text:
					text.text = entry["text"] is JsonObject inline ? inline.Source : (string)entry["text"];
					break;
				default:
					if (entry.TryGetValue("values", out var v)) Json.Fill(asset, (JsonObject)v, (r, t) => Reference(r, t, null), false);
					break;
			}
			return asset;
		}

		// The tree first, values after, so references can reach any object of the prefab.
		static GameObject Prefab(JsonObject spec, List<(object, JsonObject)> pending)
		{
			var go = new GameObject((string)spec["name"]);
			if (spec.TryGetValue("layer", out var layer)) go.layer = (int)(double)layer;
			if (spec.TryGetValue("tag", out var tag)) go.tag = (string)tag;
			if (spec.TryGetValue("active", out var active)) go.SetActive((bool)active);
			var t = go.transform;
			if (spec.TryGetValue("pos", out var pos)) t.localPosition = (Vector3)Json.Convert(pos, typeof(Vector3), null, false);
			if (spec.TryGetValue("rot", out var rot)) t.localRotation = Quaternion.Euler((Vector3)Json.Convert(rot, typeof(Vector3), null, false));
			if (spec.TryGetValue("scale", out var scale)) t.localScale = (Vector3)Json.Convert(scale, typeof(Vector3), null, false);
			if (spec.TryGetValue("components", out var components))
				foreach (JsonObject c in (List<object>)components)
				{
					Type type = Json.TypeNamed((string)c["type"]);
					Component component = type == typeof(Transform) ? t : (Component)Activator.CreateInstance(type, true);
					if (component != t) go.AttachComponent(component);
					if (c.TryGetValue("values", out var values)) pending.Add((component, (JsonObject)values));
				}
			if (spec.TryGetValue("children", out var children))
				foreach (JsonObject child in (List<object>)children)
					Prefab(child, pending).transform.SetParent(t, false);
			return go;
		}

		Object Reference(string reference, Type type, GameObject root)
		{
			if (reference[0] == '@') return Load(reference.Substring(1), type);
			if (root == null) return null;
			var t = reference.Length == 1 ? root.transform : root.transform.Find(reference.Substring(1));
			return t == null ? null : type == typeof(GameObject) ? t.gameObject : (Object)t.GetComponent(type);
		}

		Dictionary<string, object> Props(JsonObject entry)
		{
			var props = new Dictionary<string, object>();
			if (entry.TryGetValue("props", out var p))
				foreach (var pair in (JsonObject)p)
					props[pair.Key] = pair.Value is double d ? (float)d
						: pair.Value is List<object> ? Json.Convert(pair.Value, typeof(Color), null, false)
						: pair.Value is string r ? Reference(r, typeof(Texture), null) : null;
			return props;
		}

		// Keys given as [time, value] get the slopes to their neighbours, so the curve runs straight between them.
		static AnimationCurve Curve(List<object> keys)
		{
			var frames = new Keyframe[keys.Count];
			for (int i = 0; i < frames.Length; i++)
			{
				var k = (List<object>)keys[i];
				frames[i] = new Keyframe((float)(double)k[0], (float)(double)k[1]);
				if (k.Count == 4) { frames[i].inTangent = (float)(double)k[2]; frames[i].outTangent = (float)(double)k[3]; }
			}
			for (int i = 0; i < frames.Length; i++)
			{
				var k = (List<object>)keys[i];
				if (k.Count == 4) continue;
				float slopeIn = i > 0 ? Slope(frames[i - 1], frames[i]) : i + 1 < frames.Length ? Slope(frames[i], frames[i + 1]) : 0f;
				float slopeOut = i + 1 < frames.Length ? Slope(frames[i], frames[i + 1]) : slopeIn;
				frames[i].inTangent = slopeIn;
				frames[i].outTangent = slopeOut;
			}
			return new AnimationCurve(frames);
		}

		static float Slope(Keyframe a, Keyframe b) => (b.value - a.value) / (b.time - a.time);
	}
}
