/*
 * Immutable pairing of an assembly file name with a test target string, the unit a chunker
 * returns.
 */
namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
	internal class TestChunk
	{
		public TestChunk (string assemblyFileName, string testTarget)
		{
			AssemblyFileName = assemblyFileName;
			TestTarget = testTarget;
		}

		public string AssemblyFileName { get; }
		public string TestTarget { get; }
	}
}
