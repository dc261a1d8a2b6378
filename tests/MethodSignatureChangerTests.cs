using Xunit;

namespace CSharpUpdater.Tests
{
    public class MethodSignatureChangerTests
    {
        const string Api = @"
namespace Lib
{
    public class Api
    {
        public void Draw(int a, int b) { }
        public void Draw(int a) { }
        public void Put(int a, int b) { }
        public void Put(int a) { }
        public int Get(int a, int b) { return a; }
        public int Get(int a) { return a; }
        public void Clear(int a, int b) { }
        public void Clear() { }
    }
}";

        const string Configuration = @"{ ""MethodSignatureChanges"": [
    { ""Source"": { ""DeclaringType"": ""Lib.Api"", ""MemberName"": ""Draw"", ""Parameters"": [""int"", ""int""] }, ""Removals"": [1] },
    { ""Source"": { ""DeclaringType"": ""Lib.Api"", ""MemberName"": ""Put"", ""Parameters"": [""int"", ""int""] }, ""Removals"": [0] },
    { ""Source"": { ""DeclaringType"": ""Lib.Api"", ""MemberName"": ""Get"", ""Parameters"": [""int"", ""int""] }, ""Removals"": [0] },
    { ""Source"": { ""DeclaringType"": ""Lib.Api"", ""MemberName"": ""Clear"", ""Parameters"": [""int"", ""int""] }, ""Removals"": [0, 1] } ] }";

        // The members end on line 5, so the line under test is line 6.
        const string Class = "class C\n{\n    Lib.Api api; bool ok;\n    int Next() { return 1; }\n    int Other() { return 2; }\n    {0}\n}";

        readonly Workspace workspace = new Workspace(Api, Configuration);

        [Fact]
        public void DropsTheArgumentOfACall()
        {
            var updated = workspace.Run(Class.Replace("{0}", "void M() { api.Draw(1, 2); }"))[0];

            Assert.Equal(Class.Replace("{0}", "void M() { api.Draw(1); }"), updated);
            Assert.Empty(workspace.Errors(updated));
        }

        [Theory]
        // Side-effect-free first argument.
        [InlineData("void M(int x, int y) { api.Put(x, y); }", "void M(int x, int y) { api.Put(y); }")]
        // Arguments with possible side effects move to variables before the statement: first, last, all of them.
        [InlineData("void M() { api.Put(Next(), 2); }", "void M() { var put_6_24 = Next(); api.Put(2); }")]
        [InlineData("void M() { api.Draw(1, Next()); }", "void M() { var draw_6_28 = Next(); api.Draw(1); }")]
        [InlineData("void M() { api.Clear(Next(), Other()); }", "void M() { var clear_6_26 = Next(); var clear_6_34 = Other(); api.Clear(); }")]
        // No statement can go before an expression body or a conditional branch: the argument is commented out.
        [InlineData("int P => api.Get(Next(), 2); int M() { return ok ? api.Get(Next(), 2) : 0; }", "int P => api.Get(/*APIUpdater: Next(),*/ 2); int M() { return ok ? api.Get(/*APIUpdater: Next(),*/ 2) : 0; }")]
        // Nor before a field initializer, an indexer, an operator or a primary constructor's base arguments.
        [InlineData("static int f = new Lib.Api().Get(N(), 2); static int N() => 1; int this[int i] => api.Get(Next(), i); public static int operator +(C c, int i) => c.api.Get(i, 2); class D() : B(new Lib.Api().Get(N(), 2)); class B(int b);",
                    "static int f = new Lib.Api().Get(/*APIUpdater: N(),*/ 2); static int N() => 1; int this[int i] => api.Get(/*APIUpdater: Next(),*/ i); public static int operator +(C c, int i) => c.api.Get(2); class D() : B(new Lib.Api().Get(/*APIUpdater: N(),*/ 2)); class B(int b);")]
        // A single statement gets braces around it and its new variable.
        [InlineData("void M() { if (ok) api.Draw(1, Next()); }", "void M() { if (ok) { var draw_6_36 = Next(); api.Draw(1); } }")]
        // A call of the new overload.
        [InlineData("void M() { api.Draw(1); }", "void M() { api.Draw(1); }")]
        public void RewritesEachCallOfAChangedMethod(string member, string expected)
        {
            var updated = workspace.Run(Class.Replace("{0}", member))[0];

            Assert.Equal(Class.Replace("{0}", expected), updated);
            Assert.Empty(workspace.Errors(updated));
        }

        [Fact]
        public void ReportsAMethodGroupAsAnError()
        {
            var source = Class.Replace("{0}", "void M() { System.Action<int, int> d = api.Draw; }");

            Assert.Equal(source, workspace.Run(source)[0]);
            Assert.Matches(@"^Error: .*File0.cs\(6,44\): delegates to method 'Lib.Api.Draw\(int, int\)' cannot be automatically updated", workspace.Output);
        }
    }
}
