// Stand-in for UnityEngine's JsonUtility, and the JSON reading the stand-in AssetBundle shares with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
	public static class JsonUtility
	{
		/// <summary>Fills the public and [SerializeField] fields of T by name, as Unity does; other keys are ignored.</summary>
		public static T FromJson<T>(string json) => (T)Json.Convert(Json.Parse(json), typeof(T), null, true);
	}

	// A JSON object keeps its source text, so a text asset can be written inline as JSON.
	internal sealed class JsonObject : Dictionary<string, object>
	{
		public string Source;
	}

	/// <summary>Objects become JsonObject, arrays List&lt;object&gt;, numbers double.</summary>
	internal static class Json
	{
		public static object Parse(string text)
		{
			int i = 0;
			object value = Value(text, ref i);
			Skip(text, ref i);
			if (i != text.Length) throw new FormatException("JSON: text after the value at " + i);
			return value;
		}

		static object Value(string s, ref int i)
		{
			Skip(s, ref i);
			char c = s[i];
			if (c == '{' || c == '[')
			{
				int start = i++;
				var obj = c == '{' ? new JsonObject() : null;
				var list = c == '[' ? new List<object>() : null;
				Skip(s, ref i);
				if (s[i] == (c == '{' ? '}' : ']')) i++;
				else
					while (true)
					{
						if (obj != null)
						{
							Skip(s, ref i);
							string key = String(s, ref i);
							Skip(s, ref i);
							if (s[i++] != ':') throw new FormatException("JSON: ':' expected at " + (i - 1));
							obj[key] = Value(s, ref i);
						}
						else list.Add(Value(s, ref i));
						Skip(s, ref i);
						char next = s[i++];
						if (next == (c == '{' ? '}' : ']')) break;
						if (next != ',') throw new FormatException("JSON: ',' expected at " + (i - 1));
					}
				if (obj == null) return list;
				obj.Source = s.Substring(start, i - start);
				return obj;
			}
			if (c == '"') return String(s, ref i);
			foreach (var (word, value) in new[] { ("true", (object)true), ("false", false), ("null", null) })
				if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) { i += word.Length; return value; }
			int begin = i;
			while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
			return double.Parse(s.Substring(begin, i - begin), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		static string String(string s, ref int i)
		{
			if (s[i++] != '"') throw new FormatException("JSON: string expected at " + (i - 1));
			var text = new StringBuilder();
			for (char c; (c = s[i++]) != '"';)
			{
				if (c != '\\') { text.Append(c); continue; }
				c = s[i++];
				switch (c)
				{
					case 'b': text.Append('\b'); break;
					case 'f': text.Append('\f'); break;
					case 'n': text.Append('\n'); break;
					case 'r': text.Append('\r'); break;
					case 't': text.Append('\t'); break;
					case 'u': text.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
					default: text.Append(c); break;
				}
			}
			return text.ToString();
		}

		static void Skip(string s, ref int i)
		{
			while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
		}

		/// <summary>
		/// The value as the type: numbers, bools, strings, enums (name or number), arrays and lists,
		/// a struct from an array filling its fields in order (Vector3 [x, y, z], Color [r, g, b, a]),
		/// and objects by member name. Strings starting '@' or '#' for a UnityEngine.Object go to
		/// reference (null leaves them as text).
		/// </summary>
		public static object Convert(object node, Type type, Func<string, Type, object> reference, bool fieldsOnly)
		{
			if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (reference != null && node is string r && r.Length > 0 && (r[0] == '@' || r[0] == '#') && typeof(Object).IsAssignableFrom(type))
				return reference(r, type);
			if (type == typeof(object) || type == typeof(string) || type == typeof(bool)) return node;
			if (type.IsEnum) return node is string name ? Enum.Parse(type, name) : Enum.ToObject(type, (long)(double)node);
			if (type.IsPrimitive) return System.Convert.ChangeType((double)node, type, CultureInfo.InvariantCulture);
			var items = node as List<object>;
			if (type.IsArray)
			{
				var array = Array.CreateInstance(type.GetElementType(), items.Count);
				for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType(), reference, fieldsOnly), i);
				return array;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (var item in items) list.Add(Convert(item, type.GetGenericArguments()[0], reference, fieldsOnly));
				return list;
			}
			object target = Activator.CreateInstance(type, true);
			if (items != null)
			{
				var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
				for (int i = 0; i < items.Count; i++) fields[i].SetValue(target, Convert(items[i], fields[i].FieldType, reference, fieldsOnly));
			}
			else Fill(target, (JsonObject)node, reference, fieldsOnly);
			return target;
		}

		/// <summary>Sets each member named in values: a field, or unless fieldsOnly a settable property, of any visibility.</summary>
		public static void Fill(object target, JsonObject values, Func<string, Type, object> reference, bool fieldsOnly)
		{
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			foreach (var pair in values)
			{
				FieldInfo field = null;
				PropertyInfo property = null;
				for (Type t = target.GetType(); t != null && field == null && property == null; t = t.BaseType)
				{
					field = t.GetField(pair.Key, all);
					if (field != null && fieldsOnly && !field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) field = null;
					if (field == null && !fieldsOnly) property = t.GetProperty(pair.Key, all);
				}
				if (field != null) field.SetValue(target, Convert(pair.Value, field.FieldType, reference, fieldsOnly));
				else if (property != null && property.CanWrite) property.SetValue(target, Convert(pair.Value, property.PropertyType, reference, fieldsOnly));
				else if (!fieldsOnly) throw new MissingMemberException(target.GetType().FullName, pair.Key);
			}
		}

		/// <summary>A type by full name in any loaded assembly, or UnityEngine's by short name.</summary>
		public static Type TypeNamed(string name)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var type = assembly.GetType(name) ?? assembly.GetType("UnityEngine." + name);
				if (type != null) return type;
			}
			throw new TypeLoadException("No loaded type named " + name);
		}
	}
}
