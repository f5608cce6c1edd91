using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Google2u
{
	// Reads the "Rows" of a sheet shipped as Resources/<name>.json in place of the generated Google2u data.
	internal static class SheetFile
	{
		public static T Rows<T>(string name) where T : new()
		{
			TextAsset asset = Resources.Load<TextAsset>(name);
			if (asset == null)
			{
				Debug.LogError("Sheet " + name + " is missing.");
				return new T();
			}
			JToken rows = JObject.Parse(asset.text)["Rows"];
			return rows == null ? new T() : rows.ToObject<T>();
		}
	}
}
