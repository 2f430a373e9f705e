/*
 * Reads assembly and type name pairs from XML, cut to the count given to the constructor, and
 * creates an object of a named type by reflection, yielding null when that fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace LicenseOptions
{
	/// <summary>
	/// Reads which instrument types to load, and creates them late-bound.
	/// </summary>
	public class licenseOptions
	{
		private int maxNames;

		public class assemblyTypeName
		{
			public string assemblyName;
			public string typeName;
		}

		public class assemblyTypeNamesSerializer
		{
			public assemblyTypeName[] names;
		}

		public licenseOptions(int maxCount)
		{
			maxNames = maxCount;
		}

		public assemblyTypeNamesSerializer GetOptions(string file)
		{
			assemblyTypeNamesSerializer types;
			using(FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(assemblyTypeNamesSerializer));
				types = (assemblyTypeNamesSerializer)serializer.Deserialize(fs);
			}
			// With maxCount 3 and five names, the first three stay; shorter lists are left
			// untouched.
			if(types.names.Length > maxNames)
				Array.Resize(ref types.names, maxNames);
			return types;
		}

		public object CreateLateBoundInstance(string assemblyName, string typeName)
		{
			try
			{
				// CreateInstance needs the full type name and a public parameterless constructor;
				// a missing type and any exception both end in null.
				return Assembly.Load(assemblyName).CreateInstance(typeName);
			}
			catch
			{
				return null;
			}
		}
	}
}
