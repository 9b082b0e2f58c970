/*
 * Wraps Cecil's default assembly resolver so that every resolve overload catches any exception
 * from the base lookup, logs it at debug level and returns null instead of throwing. With this
 * resolver, an unresolvable reference comes back as null, and TestFinder's base-type walks check
 * for null and stop there rather than aborting the scan.
 */
using System;
using Mono.Cecil;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
	internal partial class TestFinder
	{
	    class MyIgnorantResolver : DefaultAssemblyResolver
		{
			public override AssemblyDefinition Resolve (AssemblyNameReference name)
			{
				try {
					return base.Resolve (name);
				} catch (Exception ex)
				{
					Log.Debug ("Assembly resolve failed. ", ex);
				}

				// Reached only after a caught failure; null is the value callers test after
				// Resolve.
				return null;
			}

			public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
			{
				try {
					return base.Resolve (name, parameters);
				} catch (Exception ex)
				{
					Log.Debug ("Assembly resolve failed. ", ex);
				}

				return null;
			}

			public override AssemblyDefinition Resolve (string fullName)
			{
				try {
					return base.Resolve (fullName);
				} catch (Exception ex)	{
					Log.Debug ("Assembly resolve failed. ", ex);
				}

				return null;
			}

			public override AssemblyDefinition Resolve (string fullName, ReaderParameters parameters)
			{
				try {
					return base.Resolve (fullName, parameters);
				} catch (Exception ex) {
					Log.Debug ("Assembly resolve failed. ", ex);
				}

				return null;
			}
		}
	}
}
