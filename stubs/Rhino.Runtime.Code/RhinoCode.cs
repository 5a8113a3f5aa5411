// Stand-in for Rhino's script engine (Rhino.Runtime.Code): the language registry that the
// Live Script host loads by name and waits on. Only C# is registered; Python 3 cannot run here,
// so querying it finds no runtime.
namespace Rhino.Runtime.Code
{
	public static class RhinoCode
	{
		public static Languages.LanguageCollection Languages { get; } = new Languages.LanguageCollection();
	}

	/// <summary>Receives language-load progress; the stand-in loads its one language at once and reports nothing.</summary>
	public interface IReporter
	{
	}
}

namespace Rhino.Runtime.Code.Languages
{
	public sealed class LanguageSpec
	{
		private LanguageSpec() { }
		public static LanguageSpec Python3 { get; } = new LanguageSpec();
		public static LanguageSpec CSharp { get; } = new LanguageSpec();
	}

	public sealed class LanguageCollection
	{
		private readonly CSharpLanguage _csharp = new CSharpLanguage();

		public void WaitLoadComplete(IReporter reporter) { }

		/// <summary>The registered runtime for the spec, or null when none is (Python 3 here).</summary>
		public CSharpLanguage QueryLatest(LanguageSpec spec) => spec == LanguageSpec.CSharp ? _csharp : null;
	}
}
