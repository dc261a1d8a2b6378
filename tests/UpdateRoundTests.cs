/*
 * Checks that ForceUpdateRound on a namespace move causes a second round. The first round rewrites
 * Old.Ns.Api to New.Ns.Api; only after recompiling does the call resolve to the configured
 * Draw(int, int), whose second argument is then removed.
 */
using Xunit;

namespace CSharpUpdater.Tests
{
    public class UpdateRoundTests
    {
        [Theory]
        [InlineData("true", "api.Draw(1);")]
        [InlineData("false", "api.Draw(1, 2);")]
        public void RunsAnotherRoundWhenTheConfigurationAsksForIt(string forceUpdateRound, string expectedCall)
        {
            var workspace = new Workspace(
                "namespace New.Ns { public class Api { public void Draw(int a, int b) { } public void Draw(int a) { } } public class Other { } }",
                @"{ ""MoveToNamespace"": [ { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""Api"" }, ""Target"": ""New.Ns"", ""ForceUpdateRound"": " + forceUpdateRound + @" },
        { ""Source"": { ""Namespace"": ""Old.Ns"", ""EntityName"": ""Other"" }, ""Target"": ""New.Ns"" } ],
    ""MethodSignatureChanges"": [ { ""Source"": { ""DeclaringType"": ""New.Ns.Api"", ""MemberName"": ""Draw"", ""Parameters"": [""int"", ""int""] }, ""Removals"": [1] } ] }");

            // In the first round Old.Ns.Api does not resolve, so the call matches no signature
            // change. With "false" no round follows and both arguments stay.
            var updated = workspace.Run("class C { void M(Old.Ns.Api api, Old.Ns.Other other) { api.Draw(1, 2); } }")[0];

            Assert.Equal("class C { void M(New.Ns.Api api, New.Ns.Other other) { " + expectedCall + " } }", updated);
        }
    }
}
