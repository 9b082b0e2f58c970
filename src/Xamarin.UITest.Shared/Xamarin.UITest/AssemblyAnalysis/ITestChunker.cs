/*
 * Contract for splitting test methods into chunks, with each chunker identified by Name.
 */
namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
	internal interface ITestChunker
	{
		string Name { get; }

		TestChunk[] GetChunks (TestMethod[] testMethods);
	}
}
