// Stand-in for UnityEngine's AssetBundle: loading the plug-in's bundle file and its assets (not yet read).
using System;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		public static AssetBundle LoadFromFile(string path) => throw new NotImplementedException();

		public T LoadAsset<T>(string name) where T : Object => throw new NotImplementedException();

		public string[] GetAllAssetNames() => throw new NotImplementedException();
	}
}
