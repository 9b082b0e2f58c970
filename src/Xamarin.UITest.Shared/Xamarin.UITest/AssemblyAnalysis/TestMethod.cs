/*
 * Describes one discovered test: its type and method names, the assembly file it came from, its
 * categories and an ignore reason. Equality and hashing use only the type, method and assembly
 * names, so two instances that differ only in categories or ignore reason compare equal and hash
 * alike.
 */
using System;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
	internal class TestMethod
	{
		public TestMethod (string typeName, string methodName, string assemblyFileName, string[] categories, string ignoreReason)
		{
			TypeName = typeName;
			MethodName = methodName;
			AssemblyFileName = assemblyFileName;
			Categories = categories;
			IgnoreReason = ignoreReason;
		}

		public string TypeName { get; }
		public string MethodName { get; }
		public string AssemblyFileName { get; }
		public string[] Categories { get; }
		public string IgnoreReason { get; }

		public bool Excluded {
			// Any non-null reason counts as excluded, even an empty string.
			get { return IgnoreReason != null; }
		}

		public override bool Equals (object obj)
		{
			var other = obj as TestMethod;
			return other != null && TypeName == other.TypeName && MethodName == other.MethodName && AssemblyFileName == other.AssemblyFileName;
		}

		public override int GetHashCode ()
		{
			return HashCode.Combine (TypeName, MethodName, AssemblyFileName);
		}
	}
}
