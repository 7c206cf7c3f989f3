/*
 * Reads resources embedded in this assembly, either as text or as bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Draritro.Storage.Postgres.Util
{
	internal static class ManifestResources
	{
		public static byte[] LoadBytes(string embedName)
		{
			using (var input = LoadStream(embedName))
			{
				// Copying into memory lets the resource stream be disposed before the bytes are
				// returned.
				var output = new MemoryStream();
				input.CopyTo(output);
				return output.ToArray();
			}
		}


		private static Stream LoadStream(string embedName)
		{
			// The assembly name is added in front, so "Resources.InitialSchema.sql" is looked up
			// as "<AssemblyName>.Resources.InitialSchema.sql". A missing resource throws instead
			// of returning null.
			var assemblyName = typeof(ManifestResources).GetTypeInfo().Assembly.GetName().Name;
			var stream = typeof(ManifestResources).GetTypeInfo().Assembly.GetManifestResourceStream(assemblyName + "." + embedName);
			if (stream == null)
				throw new MissingManifestResourceException("Could not load manifest resource stream.");
			return stream;
		}


		public static string LoadText(string embedName)
		{
			using (var input = LoadStream(embedName))
				return new StreamReader(input).ReadToEnd();
		}
	}
}
