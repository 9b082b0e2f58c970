/*
 * Reads NUnit test assemblies as metadata through Mono.Cecil and turns each method carrying a test
 * attribute into a TestMethod with an NUnit-style type name, method name, categories and ignore
 * reason. The constructor builds reader parameters, shared by every read, that use the tolerant
 * resolver. GetTests walks modules, types, fixture variants, declared and inherited methods and
 * their attributes. GroupTests hands all found tests to chunkers and groups each chunk's targets
 * by assembly file. The static filters narrow a TestMethod array by fixture prefix, category or
 * ignore status, and each throws when nothing remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xamarin.UITest.Shared.Extensions;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
	internal partial class TestFinder
	{
		/// <summary>
		/// Deferred mode reads member metadata lazily, only as the pipeline touches it.
		/// </summary>
		readonly ReaderParameters _readerParameters;

		const string TestAttribute = "NUnit.Framework.TestAttribute";
		/// <summary>
		/// Matched against an attribute's type and all its base type names, so attributes derived
		/// from these also mark a test.
		/// </summary>
		readonly HashSet<string> _testAttributes = new HashSet<string>() { TestAttribute, "NUnit.Framework.TheoryAttribute", "NUnit.Framework.TestCaseAttribute",  "NUnit.Framework.TestCaseSourceAttribute" };
		/// <summary>
		/// Attributes that make a [Test] method parameterized; MakeNUnitCompatibleName uses them to
		/// decide whether an inherited method keeps its declaring-type prefix.
		/// </summary>
		readonly HashSet<string> _testToTestCaseModifiers = new HashSet<string>() { "NUnit.Framework.SequentialAttribute", "NUnit.Framework.CombinatorialAttribute", "NUnit.Framework.PairwiseAttribute", "NUnit.Framework.TestCaseSourceAttribute" };

		public TestFinder (DirectoryInfo assemblyDirectory)
		{
			var resolver = new MyIgnorantResolver ();
			// Lets dependencies sitting next to the tested assembly resolve during base-type
			// walks.
			resolver.AddSearchDirectory (assemblyDirectory.FullName);
			_readerParameters = new ReaderParameters {
				AssemblyResolver = resolver,
				ReadingMode = ReadingMode.Deferred,
			};
		}

		public TestMethod[] GetTests (string assemblyFile)
		{
			var assembly = AssemblyDefinition.ReadAssembly (assemblyFile, _readerParameters);
			// Each step wraps the previous anonymous object as a, so a chain of .a reaches back to
			// earlier values by depth. A row exists per module, type, fixture variant, method and
			// matching attribute; two test attributes on one method give two rows. Abstract types
			// are dropped only after their categories and ignore reason are computed, and a type's
			// ignore reason takes precedence over the method's.
			var tests = assembly.Modules
				.SelectMany(module => module.GetTypes(), (module, type) => new { module, type })
				.SelectMany(a => GetVariants(a.type), (a, typeVariants) => new { a, typeVariants })
				.Select(a => new { a, typeCategories = GetAllTypeCategories(a.a.type) })
                .Select(a => new { a, typeIgnoreReason = GetTypeIgnoreReason(a.a.a.type) })
                .Where(a => !a.a.a.a.type.IsAbstract)
				.SelectMany(a => GetAllMethods(a.a.a.a.type), (a, method) => new { a, method })
				.Select(a => new { a, methodCategories = GetAllMethodCategories(a.method) })
                .Select(a => new { a, methodIgnoreReason = GetMethodIgnoreReason(a.a.method)})
				.SelectMany(a => a.a.a.method.CustomAttributes, (a, attribute) => new { a, attribute })
				.Select(
					a => new {
						a,
						attributeTypeNames = GetFullTypeNameIncludingBaseTypeNames(a.attribute.AttributeType)
					}
				).Where(a => _testAttributes.Overlaps(a.attributeTypeNames))
				.Select(a => new {
					a,
					categories = a.a.a.a.a.a.a.typeCategories.Concat(a.a.a.a.methodCategories).ToArray()
				})
				.Select(a => new {
					a,
					ignoreReason = (a.a.a.a.a.a.a.typeIgnoreReason ?? a.a.a.a.methodIgnoreReason)
				}).Select(
					a => new TestMethod(
						MakeNUnitCompatibleTypeName(a.a.a.a.a.a.a.a.a.a.a.type, a.a.a.a.a.a.a.a.a.a.typeVariants),
						MakeNUnitCompatibleName(a.a.a.a.a.a.a.a.a.a.a.type, a.a.a.a.a.a.a.method),
						Path.GetFileName(assemblyFile),
						categories: a.a.categories,
						ignoreReason: a.ignoreReason
					)
				);
			// Distinct collapses repeated rows only as far as TestMethod's own equality allows.
			return tests.Distinct().ToArray();
		}

		/// <summary>
		/// Cecil separates nested types with '/', which becomes '+'; e.g. Ns.Outer/Inner with
		/// variant "Android" gives "Ns.Outer+Inner(Android)".
		/// </summary>
		string MakeNUnitCompatibleTypeName (TypeDefinition type, string typeVariant)
		{
            if (typeVariant.IsNullOrWhiteSpace ()) {
			    return type.FullName.Replace ('/', '+');
            }
            return string.Format ("{0}({1})", type.FullName.Replace ('/', '+'), typeVariant);
		}

		/// <summary>
		/// Each fixture argument is an element of an object array, so its Value is itself a boxed
		/// CustomAttributeArgument. Enum values map to the name of the field whose constant equals
		/// the value, e.g. 1 becomes "Android" if Android = 1; no matching field yields null.
		/// </summary>
		string ArgValueAsString(CustomAttributeArgument arg)
		{
			var subArg = (CustomAttributeArgument)arg.Value;
			var typeDef = subArg.Type.Resolve ();
			if (typeDef != null && typeDef.IsEnum) {
				return typeDef.Fields.Where (f => f.HasConstant && Equals (f.Constant, subArg.Value)).Select (f => f.Name).FirstOrDefault ();
			}
			return subArg.Value.ToString ();
		}

		/// <summary>
		/// Returns one comma-joined string per TestFixture attribute that has arguments; a type
		/// without such an attribute yields a single empty string so it still produces rows.
		/// </summary>
		IEnumerable<string> GetVariants (TypeDefinition type)
		{
			var testFixtures = type.CustomAttributes.Where (
				a => GetFullTypeNameIncludingBaseTypeNames (a.AttributeType).Contains ("NUnit.Framework.TestFixtureAttribute")
				     && a.HasConstructorArguments
			).ToList ();

			var variants = new List<string> ();
			if (testFixtures.Any ()) {
				foreach (var testFixture in testFixtures) {
					// Takes the lone constructor argument as the array of fixture values; Single
					// throws when there are several.
					var args = testFixture.ConstructorArguments.Single ().Value as CustomAttributeArgument[];
					variants.Add (string.Join (",", args.Select (ArgValueAsString)));
				}
				return variants;
			}
			return new String[] { string.Empty };
		}

		// Converts a monocecil method declaration to a NUnit friendly method name.
		string MakeNUnitCompatibleName (TypeDefinition type, MethodDefinition method)
		{
			// Applies only to methods inherited from a base type. E.g. Derived inheriting
			// Base.Login marked [Test] yields "Base.Login", while [Test] plus [TestCaseSource]
			// yields "Login".
			if (!ReferenceEquals (type, method.DeclaringType)) {
				var caTypeNames = method.CustomAttributes
					.SelectMany (ca => GetFullTypeNameIncludingBaseTypeNames (ca.AttributeType))
					.ToList ();

				// If our declaring type is not the type...we might be using the old nunit style attribute TestAttribute
				bool isOldNUnitTest = caTypeNames.Contains (TestAttribute) && !_testToTestCaseModifiers.Overlaps (caTypeNames);
				if (isOldNUnitTest) {
					return method.DeclaringType.Name + "." + method.Name;
				}
			}
			return method.Name;
		}

		/// <summary>
		/// Result maps chunker name to assembly file name to test targets; two chunkers with the
		/// same name make ToDictionary throw.
		/// </summary>
		public Dictionary<string, Dictionary<string, string[]>> GroupTests (ITestChunker[] chunkers,
		                                                                    string[] assemblyFiles)
		{
			var testMethods = assemblyFiles.SelectMany (GetTests).ToArray ();
			return chunkers.Select (x => new { Name = x.Name, Chunks = x.GetChunks (testMethods) }).ToDictionary (x => x.Name,
				                                                                                               x => x.Chunks.GroupBy (
					                                                                                               c =>
					                                                                                               c.AssemblyFileName).ToDictionary
						                                                                                               (y => y.Key, y => y.Select (
							                                                                                               z =>
							                                                                                               z.TestTarget).ToArray ()));
		}


		public static TestMethod[] TestFixtureFilter (TestMethod[] methods, string[] fixtures = null)
		{
			// Null means no filtering; an empty array selects nothing and so throws below.
			if (fixtures == null) {
				return methods;
			}

			var selected = new List<TestMethod> ();
			// A test matching several fixtures is added once per fixture.
			foreach (var fixture in fixtures) {
				selected.AddRange (methods.Where (n => MethodInFixture (n, fixture)));
			}

			if (!selected.Any ()) {
				throw new Exception (string.Format ("The set of fixtures specified ({0}) resulted in 0 tests being selected to run", string.Join (", ", fixtures)));
			}

			return selected.ToArray ();
		}

		/// <summary>
		/// Matches whole segments as a prefix of the type path plus method name. E.g.
		/// "App.Tests.Login+Inner" with method "Go" gives App, Tests, Login, Inner, Go: "App.Tests"
		/// matches, "App.Test" does not. A variant suffix such as "Login(Android)" stays part of
		/// its segment.
		/// </summary>
		static bool MethodInFixture (TestMethod method, string fixture)
		{
			var levelsAvailable = method.TypeName.Split ('.', '+').ToList ();
			levelsAvailable.Add (method.MethodName);

			var levelRequired = fixture.Split ('.', '+').ToList ();

			if (levelRequired.Count () > levelsAvailable.Count ())
				return false;

			for (int x = 0; x < levelRequired.Count (); x++) {
				if (levelsAvailable.ElementAt (x) != levelRequired.ElementAt (x)) {
					return false;
				}
			}

			return true;
		}

		public static TestMethod[] TestCategoryFilter (TestMethod[] methods, string[] includeCategories = null, string[] excludeCategories = null)
		{
			var included = new List<TestMethod> ();

			// Inclusions form a union, so a test in two included categories appears twice.
			if (includeCategories != null) {
				foreach (var category in includeCategories) {
					included.AddRange (methods.Where (m => m.Categories.Contains (category)));
				}
			} else {
				included = methods.ToList ();
			}

			// Exclusions run after inclusions and remove every copy of a matching test.
			if (excludeCategories != null) {
				foreach (var category in excludeCategories) {
					included.RemoveAll (m => m.Categories.Contains (category) == true);
				}
			}

			if (!included.Any ()) {
				throw new Exception (String.Format ("The set of categories specified (include: {0}; exclude: {1}) resulted in 0 tests being selected to run", string.Join (", ", includeCategories ?? new string[0]), string.Join (", ", excludeCategories ?? new string[0])));
			}

			return included.ToArray ();
		}

		public static TestMethod[] IgnoredFilter (TestMethod[] methods)
		{
			// Keeps only methods whose Excluded flag is false, then throws if none remain.
			var methodsWithoutIgnoredAttribute = methods.Where(a => !a.Excluded).ToArray();

			if (!methodsWithoutIgnoredAttribute.Any())
			{
				throw new Exception("There were no tests found without the [Ignore] attribute, so no tests would be run");
			}

			return methodsWithoutIgnoredAttribute;
		}

		/// <summary>
		/// Only the exact CategoryAttribute counts; the first constructor argument is the category
		/// name.
		/// </summary>
		static string[] GetAllMethodCategories(MethodDefinition method)
		{
			return method.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.CategoryAttribute").Select(x => x.ConstructorArguments.First().Value.ToString()).ToArray();
		}

		/// <summary>
		/// Collects the type's own categories, then those of each resolvable ancestor in order, so
		/// base categories follow derived ones.
		/// </summary>
		static string[] GetAllTypeCategories(TypeReference type)
		{
			var currentType = type.Resolve();
			var categories = new List<string>();

			if (currentType == null)
			{
				return new string[0];
			}

			categories.AddRange(GetTypeCategories(currentType));

			while (currentType != null && currentType.BaseType != null)
			{
				currentType = currentType.BaseType.Resolve();

				// A null here ends the loop through its condition rather than skipping to a
				// further base.
				if(currentType == null)
					continue;
				
				categories.AddRange(GetTypeCategories(currentType));
			}

			return categories.ToArray();
		}

		static string[] GetTypeCategories(TypeDefinition type)
		{
			return type.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.CategoryAttribute").Select(x => x.ConstructorArguments.First().Value.ToString()).ToArray();
		}

        /// <summary>
        /// The nearest type in the inheritance chain with an IgnoreAttribute supplies the reason;
        /// an unresolvable base stops the search with null.
        /// </summary>
        static string GetTypeIgnoreReason(TypeReference type)
        {
			var currentType = type.Resolve();

			if (currentType == null)
			{
				return null;
			}

            var ignoreAttributes = currentType.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.IgnoreAttribute").ToArray();

			if (ignoreAttributes.Any())
			{
				return (ignoreAttributes.First().HasConstructorArguments) ? $"Method has been ignored by the [Ignore] attribute. Reason {ignoreAttributes.First().ConstructorArguments.First().Value}" : "Method has been ignored by the [Ignore] attribute";
			}
			
            while (currentType.BaseType != null)
			{
                currentType = currentType.BaseType.Resolve();
                if(currentType == null)
					return null;

                ignoreAttributes = currentType.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.IgnoreAttribute").ToArray();
    			if (ignoreAttributes.Any())
				{
					return (ignoreAttributes.First().HasConstructorArguments) ? $"Method has been ignored by the [Ignore] attribute. Reason {ignoreAttributes.First().ConstructorArguments.First().Value}" : "Method has been ignored by the [Ignore] attribute";
				}
			}

			return null;
		}

        string GetMethodIgnoreReason(MethodDefinition method)
        {
			string reason = null;
            var ignoreAttributes = method.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.IgnoreAttribute");
			if (ignoreAttributes.Any())
			{
				reason = (ignoreAttributes.First().HasConstructorArguments) ? $"Method has been ignored by the [Ignore] attribute. Reason {ignoreAttributes.First().ConstructorArguments.First().Value}" : "Method has been ignored by the [Ignore] attribute";
			}

			return reason;
		}

		/// <summary>
		/// E.g. an attribute deriving from TestAttribute gives its own name,
		/// NUnit.Framework.TestAttribute, System.Attribute and System.Object. A base's name is
		/// added before it is resolved, so the first unresolvable ancestor is still included.
		/// </summary>
		HashSet<string> GetFullTypeNameIncludingBaseTypeNames (TypeReference type)
		{
			if (type == null)
				return new HashSet<string>();
			
			var fullNames = new HashSet<string> {type.FullName};

		    for (var resolvedType = type.Resolve();
			     (resolvedType != null) && (resolvedType.BaseType != null);
			     resolvedType = resolvedType.BaseType.Resolve()) {
				fullNames.Add (resolvedType.BaseType.FullName);
			}
			return fullNames;
		}

		/// <summary>
		/// Declared methods come first, then those of each resolvable ancestor recursively. An
		/// override and the member it overrides both appear, and constructors are included;
		/// attribute matching filters them later.
		/// </summary>
		MethodDefinition[] GetAllMethods (TypeDefinition type)
		{
			var allMethods = new List<MethodDefinition> (type.Methods);
			if (type.BaseType == null) {
				return allMethods.ToArray ();
			}

			var baseType = type.BaseType.Resolve ();
			if (baseType != null) {
				allMethods.AddRange (GetAllMethods (baseType));
			}

			return allMethods.ToArray ();
		}

	}
}
