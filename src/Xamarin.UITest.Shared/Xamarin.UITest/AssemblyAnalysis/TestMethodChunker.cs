/*
 * Chunker named "method" that returns one chunk per test, targeting TypeName.MethodName in that
 * test's assembly, in input order and without merging duplicates.
 */
using System.Linq;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
	internal class TestMethodChunker : ITestChunker
	{
		public string Name {
			get { return "method"; }
		}

		public TestChunk[] GetChunks (TestMethod[] testMethods)
		{
			return testMethods.Select (m => new TestChunk (m.AssemblyFileName, m.TypeName + "." + m.MethodName)).ToArray ();
		}
	}
}
