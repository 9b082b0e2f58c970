/*
 * xunit tests that run TestFinder over the assembly holding these tests, whose NUnit sample
 * fixtures are the input, and check discovery, grouping and the three filters. Every test
 * rediscovers the tests from the assembly file on disk. Names reduces any result to sorted
 * TypeName.MethodName strings, so comparisons ignore discovery order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.UITest.Shared.AssemblyAnalysis;
using Xunit;

namespace Xamarin.UITest.Shared.Tests
{
	public class TestFinderTests
	{
		/// <summary>
		/// Location is the path of the built test assembly; TestFinder reads that file and is given
		/// its directory.
		/// </summary>
		static readonly string AssemblyFile = typeof (TestFinderTests).Assembly.Location;

		static TestMethod[] GetTests ()
		{
			return new TestFinder (new FileInfo (AssemblyFile).Directory).GetTests (AssemblyFile);
		}

		static string[] Names (TestMethod[] tests)
		{
			return tests.Select (t => t.TypeName + "." + t.MethodName).OrderBy (n => n).ToArray ();
		}

		[Fact]
		public void GetTests_GivesNamesCategoriesAndIgnoreReasons ()
		{
			var tests = GetTests ();
			// The expected strings show the naming rules: an inherited method appears as
			// DerivedTests.BaseTests.Inherited, nested types use "+", fixture arguments appear in
			// parentheses, and ignore reasons carry a fixed prefix before the attribute's text.
			Assert.Equal (new [] {
				"Samples.DerivedTests.BaseTests.Inherited [Slow] ",
				"Samples.DerivedTests.Skipped [Slow] Method has been ignored by the [Ignore] attribute. Reason broken",
				"Samples.DerivedTests.Twice [Slow] ",
				"Samples.Devices+PlatformTests(Android,1).Starts [Smoke] ",
				"Samples.Devices+PlatformTests(iOS,2).Starts [Smoke] ",
				"Samples.IgnoredTests.Waits [] Method has been ignored by the [Ignore] attribute. Reason later",
				"Samples.Outer+Inner.Nested [] ",
			}, tests.OrderBy (t => t.TypeName + "." + t.MethodName)
				.Select (t => string.Format ("{0}.{1} [{2}] {3}", t.TypeName, t.MethodName, string.Join (",", t.Categories), t.IgnoreReason)));
			// AssemblyFileName holds only the file name, not the full path.
			Assert.All (tests, t => Assert.Equal ("Xamarin.UITest.Shared.Tests.dll", t.AssemblyFileName));

			// A copy under another assembly name, which this process can't load, gets the same names for its enum fixture arguments.
			var directory = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ()));
			var copy = Path.Combine (directory.FullName, "Unloadable.dll");
			// Latin1 maps each byte to exactly one char and back, so the round trip keeps every
			// byte, and the replacement name has the same length, which leaves the image size and
			// offsets unchanged.
			var image = Encoding.Latin1.GetString (File.ReadAllBytes (AssemblyFile));
			File.WriteAllBytes (copy, Encoding.Latin1.GetBytes (image.Replace ("Xamarin.UITest.Shared.Tests", "Xamarin.UITest.Shared.Testz")));
			// Only the names are compared, so the enum arguments must render as Android and iOS
			// here as well.
			Assert.Equal (Names (tests), Names (new TestFinder (directory).GetTests (copy)));
			directory.Delete (true);
		}

		[Fact]
		public void GroupTests_ChunksEachTestByMethod ()
		{
			var groups = new TestFinder (new FileInfo (AssemblyFile).Directory).GroupTests (new ITestChunker[] { new TestMethodChunker () }, new [] { AssemblyFile });
			// The outer key is the chunker's Name.
			Assert.Equal (new [] { "method" }, groups.Keys);
			Assert.Equal (new [] { "Xamarin.UITest.Shared.Tests.dll" }, groups ["method"].Keys);
			// Grouping covers every discovered test, including the ignored ones.
			Assert.Equal (Names (GetTests ()), groups ["method"] ["Xamarin.UITest.Shared.Tests.dll"].OrderBy (n => n));
		}

		[Fact]
		public void TestFixtureFilter_KeepsNamespacesFixturesAndMethods ()
		{
			var tests = GetTests ();
			// With no fixture names, the very same array instance comes back.
			Assert.Same (tests, TestFinder.TestFixtureFilter (tests));
			// A namespace prefix selects all seven tests.
			Assert.Equal (7, TestFinder.TestFixtureFilter (tests, new [] { "Samples" }).Length);
			// An outer type name also selects the fixtures nested inside it.
			Assert.Equal (new [] { "Samples.Outer+Inner.Nested" }, Names (TestFinder.TestFixtureFilter (tests, new [] { "Samples.Outer" })));
			// A name may denote one method or a whole fixture, and the results are combined.
			Assert.Equal (new [] { "Samples.DerivedTests.Twice", "Samples.IgnoredTests.Waits" },
				Names (TestFinder.TestFixtureFilter (tests, new [] { "Samples.DerivedTests.Twice", "Samples.IgnoredTests" })));
			var error = Assert.Throws<Exception> (() => TestFinder.TestFixtureFilter (tests, new [] { "Samples.Nothing", "Other" }));
			// When nothing matches, the message lists the given names joined by ", ".
			Assert.Equal ("The set of fixtures specified (Samples.Nothing, Other) resulted in 0 tests being selected to run", error.Message);
		}

		[Fact]
		public void TestCategoryFilter_IncludesAndExcludes ()
		{
			var tests = GetTests ();
			// Include keeps the tests that carry any listed category.
			Assert.Equal (new [] { "Samples.Devices+PlatformTests(Android,1).Starts", "Samples.Devices+PlatformTests(iOS,2).Starts" },
				Names (TestFinder.TestCategoryFilter (tests, new [] { "Smoke" })));
			// Exclude alone drops every test carrying a listed category; uncategorized tests
			// remain, even the ignored Waits.
			Assert.Equal (new [] { "Samples.IgnoredTests.Waits", "Samples.Outer+Inner.Nested" },
				Names (TestFinder.TestCategoryFilter (tests, null, new [] { "Smoke", "Slow" })));
			// A category that is both included and excluded ends up excluded, leaving zero tests
			// and an exception.
			var error = Assert.Throws<Exception> (() => TestFinder.TestCategoryFilter (tests, new [] { "Slow" }, new [] { "Slow" }));
			Assert.Equal ("The set of categories specified (include: Slow; exclude: Slow) resulted in 0 tests being selected to run", error.Message);
		}

		[Fact]
		public void IgnoredFilter_DropsIgnoredTests ()
		{
			var tests = GetTests ();
			Assert.Equal (new [] {
				"Samples.DerivedTests.BaseTests.Inherited",
				"Samples.DerivedTests.Twice",
				"Samples.Devices+PlatformTests(Android,1).Starts",
				"Samples.Devices+PlatformTests(iOS,2).Starts",
				"Samples.Outer+Inner.Nested",
			}, Names (TestFinder.IgnoredFilter (tests)));
			// An input made up only of excluded tests throws instead of returning an empty array.
			var error = Assert.Throws<Exception> (() => TestFinder.IgnoredFilter (tests.Where (t => t.Excluded).ToArray ()));
			Assert.Equal ("There were no tests found without the [Ignore] attribute, so no tests would be run", error.Message);
		}
	}
}
