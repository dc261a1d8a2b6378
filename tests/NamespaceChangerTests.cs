using Xunit;

namespace CSharpUpdater.Tests
{
    public class NamespaceChangerTests
    {
        const string Api = @"
namespace New.Ns
{
    public class Foo { public static Foo Create() { return new Foo(); } }
    public class Bar<T> { }
    public class MarkAttribute : System.Attribute { }
    public class Outer { public class Inner { } }
}
namespace Old.Ns { public class Keep { } }";

        const string Configuration = @"{ ""MoveToNamespace"": [
    { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""Foo"" }, ""Target"": ""New.Ns"" },
    { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""Bar"", ""GenericArguments"": [""T""] }, ""Target"": ""New.Ns"" },
    { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""MarkAttribute"" }, ""Target"": ""New.Ns"" },
    { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""Outer"" }, ""Target"": ""New.Ns"" } ] }";

        readonly Workspace workspace = new Workspace(Api, Configuration);

        [Fact]
        public void MovesATypeAndRemovesItsUsing()
        {
            var updated = workspace.Run("using Old.Ns;\nclass C { Foo f; }")[0];

            Assert.Equal("\nclass C { New.Ns.Foo f; }", updated);
            Assert.Empty(workspace.Errors(updated));
        }

        [Theory]
        // Qualified names, and a nested type of a moved type.
        [InlineData("class C { Old.Ns.Foo f; Old.Ns.Outer.Inner x; }", "class C { New.Ns.Foo f; New.Ns.Outer.Inner x; }")]
        // Generic names, simple and qualified.
        [InlineData("using Old.Ns;\nclass C { Bar<int> b; Old.Ns.Bar<string> c; }", "\nclass C { New.Ns.Bar<int> b; New.Ns.Bar<string> c; }")]
        // The attribute suffix.
        [InlineData("using Old.Ns;\n[Mark] class C { }", "\n[New.Ns.Mark] class C { }")]
        // Member access on a qualified and on a simple type name.
        [InlineData("using Old.Ns;\nclass C { object a = Old.Ns.Foo.Create(); object b = Foo.Create(); }", "\nclass C { object a = New.Ns.Foo.Create(); object b = New.Ns.Foo.Create(); }")]
        // typeof and a type argument.
        [InlineData("using Old.Ns;\nclass C { object t = typeof(Foo); object l = new System.Collections.Generic.List<Foo>(); }", "\nclass C { object t = typeof(New.Ns.Foo); object l = new System.Collections.Generic.List<New.Ns.Foo>(); }")]
        // An alias of the type is retargeted.
        [InlineData("using F = Old.Ns.Foo;\nclass C { F f; }", "using F = New.Ns.Foo;\nclass C { F f; }")]
        // An alias of the namespace whose uses all move to one namespace is retargeted.
        [InlineData("using O = Old.Ns;\nclass C { O.Foo a; O.Bar<int> b; }", "using O = New.Ns;\nclass C { O.Foo a; O.Bar<int> b; }")]
        // An alias that is still needed stays, and the moved uses get their full new names.
        [InlineData("using O = Old.Ns;\nclass C { O.Foo a; O.Bar<int> b; O.Keep k; }", "using O = Old.Ns;\nclass C { New.Ns.Foo a; New.Ns.Bar<int> b; O.Keep k; }")]
        // Already in the target namespace: only the old using goes.
        [InlineData("using Old.Ns;\nusing New.Ns;\nclass C { Foo f; }", "\nusing New.Ns;\nclass C { Foo f; }")]
        // A using that is still used stays.
        [InlineData("using Old.Ns;\nclass C { Foo f; Keep k; }", "using Old.Ns;\nclass C { New.Ns.Foo f; Keep k; }")]
        // Member access on a value.
        [InlineData("class C { void M() { var s = \"x\"; var n = s.Length; } }", "class C { void M() { var s = \"x\"; var n = s.Length; } }")]
        public void RewritesEveryReferenceToAMovedType(string source, string expected)
        {
            var updated = workspace.Run(source)[0];

            Assert.Equal(expected, updated);
            Assert.Empty(workspace.Errors(updated));
        }

        [Fact]
        public void MatchesTheWholeNamespaceOfAQualifiedName()
        {
            var updated = new Workspace(Api, @"{ ""MoveToNamespace"": [
    { ""Source"": { ""Namespace"": ""Old.Ns.Sub"", ""EntityName"": ""Foo"" }, ""Target"": ""Other.Ns"" },
    { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""Foo"" }, ""Target"": ""New.Ns"" } ] }").Run("class C { Old.Ns.Foo f; }")[0];

            Assert.Equal("class C { New.Ns.Foo f; }", updated);
        }

        [Fact]
        public void LeavesAGenericNameOfAnotherArityAlone()
        {
            Assert.Equal("class C { Bar b; }", workspace.Run("class C { Bar b; }")[0]);
        }

        [Fact]
        public void WarnsOfAClashWithATypeOfTheFiles()
        {
            var updated = workspace.Run("using Old.Ns;\nclass C {\n    Foo f; }", "class Foo { }");

            Assert.Equal("using Old.Ns;\nclass C {\n    Foo f; }", updated[0]);
            Assert.Matches(@"^Warning: Skipping update because type 'Foo' \(configured to be moved to 'New.Ns.Foo'\) clashes with 'Foo' in '.*File0.cs\(3,5\)'.\s*$", workspace.Output);
        }
    }
}
