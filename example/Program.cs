/*
 * Command-line example that lists the tests found in one assembly, narrows them by ignore state,
 * fixture names and included or excluded categories, and then prints how a per-method chunker
 * groups the assembly's tests. Every argument after the assembly path is read as a flag followed
 * by its value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.UITest.Shared.AssemblyAnalysis;

namespace Xamarin.UITest.Shared.Example
{
	internal static class Program
	{
		static int Main (string[] args)
		{
			if (args.Length == 0) {
				Console.Error.WriteLine ("usage: Example ASSEMBLY [--fixture NAME]... [--include CATEGORY]... [--exclude CATEGORY]...");
				return 1;
			}

			var assemblyFile = Path.GetFullPath (args [0]);
			var directory = new FileInfo (assemblyFile).Directory;
			var options = new Dictionary<string, List<string>> {
				{ "--fixture", new List<string> () },
				{ "--include", new List<string> () },
				{ "--exclude", new List<string> () },
			};
			// Arguments are taken in flag/value pairs, so a trailing flag with no value is
			// dropped: for "a.dll --fixture X --include", i=1 adds X and i=3 stops because 4 < 4
			// is false. A flag other than the three keys makes the dictionary indexer throw.
			for (int i = 1; i + 1 < args.Length; i += 2) {
				options [args [i]].Add (args [i + 1]);
			}

			var finder = new TestFinder (directory);
			var tests = finder.GetTests (assemblyFile);
			Console.WriteLine ("Tests:");
			Print (tests);

			TestMethod[] selected;
			try {
				// Each filter works on the previous result, and the catch below turns the
				// exception a filter throws when it would leave zero tests into a message and exit
				// code 1.
				selected = TestFinder.IgnoredFilter (tests);
				selected = TestFinder.TestFixtureFilter (selected, OrNull (options ["--fixture"]));
				selected = TestFinder.TestCategoryFilter (selected, OrNull (options ["--include"]), OrNull (options ["--exclude"]));
			} catch (Exception ex) {
				Console.Error.WriteLine (ex.Message);
				return 1;
			}
			Console.WriteLine ("Selected:");
			Print (selected);

			// GroupTests receives the assembly path rather than the selected tests, and its result
			// is keyed first by chunker name and then by assembly file name.
			var groups = finder.GroupTests (new ITestChunker[] { new TestMethodChunker () }, new [] { assemblyFile });
			foreach (var chunker in groups) {
				Console.WriteLine ("Chunker {0}:", chunker.Key);
				foreach (var assembly in chunker.Value) {
					Console.WriteLine ("  {0}: {1}", assembly.Key, string.Join (", ", assembly.Value));
				}
			}
			return 0;
		}

		static void Print (TestMethod[] tests)
		{
			foreach (var test in tests) {
				// A null IgnoreReason prints as an empty string.
				Console.WriteLine ("  {0}.{1} [{2}] {3}", test.TypeName, test.MethodName, string.Join (", ", test.Categories), test.IgnoreReason);
			}
		}

		static string[] OrNull (List<string> names)
		{
			// An option that was never given reaches the filters as null rather than as an empty
			// array.
			return names.Count == 0 ? null : names.ToArray ();
		}
	}
}
