// The input of the tests: NUnit fixtures that xunit doesn't run, read by TestFinder from this assembly.
using NUnit.Framework;

namespace Samples
{
	public enum Platform { Android, iOS }

	public class Devices
	{
		/// <summary>
		/// Two fixture attributes with arguments yield two fixtures, reported as
		/// PlatformTests(Android,1) and PlatformTests(iOS,2).
		/// </summary>
		[TestFixture (Platform.Android, 1)]
		[TestFixture (Platform.iOS, 2)]
		public class PlatformTests
		{
			public PlatformTests (Platform platform, int version)
			{
			}

			[Test, Category ("Smoke")]
			public void Starts ()
			{
			}
		}
	}

	/// <summary>
	/// This category on the abstract base shows up on Inherited, Twice and Skipped, all reported
	/// under DerivedTests.
	/// </summary>
	[Category ("Slow")]
	public abstract class BaseTests
	{
		[Test]
		public void Inherited ()
		{
		}
	}

	public class DerivedTests : BaseTests
	{
		/// <summary>
		/// Two cases still produce a single Twice entry.
		/// </summary>
		[TestCase (1)]
		[TestCase (2)]
		public void Twice (int n)
		{
		}

		[Test, Ignore ("broken")]
		public void Skipped ()
		{
		}
	}

	/// <summary>
	/// The fixture-level Ignore gives Waits an ignore reason even though Waits itself has none.
	/// </summary>
	[TestFixture, Ignore ("later")]
	public class IgnoredTests
	{
		[Test]
		public void Waits ()
		{
		}
	}

	public class Outer
	{
		public class Inner
		{
			[Test]
			public void Nested ()
			{
			}
		}
	}
}
