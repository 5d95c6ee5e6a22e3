// Stand-in for UnityEngine's Transform: parent/children and local/world pose computed as Unity does (no skew).
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		readonly List<Transform> _children = new List<Transform>();
		Transform _parent;
		Vector3 _localPosition;
		Quaternion _localRotation = Quaternion.identity;
		Vector3 _localScale = Vector3.one;

		internal Transform() { }

		public Transform parent { get => _parent; set => SetParent(value, true); }
		public int childCount => _children.Count;
		/// <summary>
		/// An index outside 0 to childCount-1 throws the list's ArgumentOutOfRangeException here,
		/// where Unity throws its own "child out of bounds" exception.
		/// </summary>
		public Transform GetChild(int index) => _children[index];

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == _parent) return;
			Vector3 p = position;
			Quaternion r = rotation;
			Vector3 s = lossyScale;
			_parent?._children.Remove(this);
			_parent = parent;
			_parent?._children.Add(this);
			if (!worldPositionStays) return;
			position = p;
			rotation = r;
			Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
			_localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
		}

		static float Div(float a, float b) => b == 0f ? 0f : a / b;

		public bool IsChildOf(Transform parent)
		{
			for (var t = this; t != null; t = t._parent)
				if (t == parent) return true;
			return false;
		}

		/// <summary>Finds a direct child by name, or a path of names split by '/'.</summary>
		public Transform Find(string n)
		{
			Transform t = this;
			foreach (var part in n.Split('/'))
			{
				Transform next = null;
				foreach (var c in t._children)
					if (c.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}

		public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
		public Quaternion localRotation { get => _localRotation; set => _localRotation = value.Normalized(); }
		public Vector3 localScale { get => _localScale; set => _localScale = value; }
		public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

		public Vector3 position
		{
			get => _parent != null ? _parent.TransformPoint(_localPosition) : _localPosition;
			set => _localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
		}

		public Quaternion rotation
		{
			get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
			set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
		}

		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

		public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;

		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 up => rotation * Vector3.up;
		public Vector3 right => rotation * Vector3.right;

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		public Vector3 TransformPoint(Vector3 position)
		{
			Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
			return _parent != null ? _parent.TransformPoint(p) : p;
		}

		public Vector3 InverseTransformPoint(Vector3 position)
		{
			Vector3 p = _parent != null ? _parent.InverseTransformPoint(position) : position;
			p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
			return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
		}

		public Vector3 TransformVector(Vector3 vector)
		{
			Vector3 v = _localRotation * Vector3.Scale(_localScale, vector);
			return _parent != null ? _parent.TransformVector(v) : v;
		}

		public Vector3 InverseTransformVector(Vector3 vector)
		{
			Vector3 v = _parent != null ? _parent.InverseTransformVector(vector) : vector;
			v = Quaternion.Inverse(_localRotation) * v;
			return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
		}

		public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
	}
}
