using System;
using System.IO;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Tests that use the profile folder run one at a time.</summary>
    [CollectionDefinition("profile", DisableParallelization = true)]
    public class ProfileCollection
    {
    }

    /// <summary>
    /// Points the add-in's profile folder at a fresh temporary folder until disposed. The profile
    /// lies in the roaming application data folder, which on Linux is XDG_CONFIG_HOME.
    /// </summary>
    public sealed class TestProfile : IDisposable
    {
        private const string Variable = "XDG_CONFIG_HOME";
        private readonly string _saved = Environment.GetEnvironmentVariable(Variable);

        public TestProfile()
        {
            Root = Path.Combine(Path.GetTempPath(), "alradex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable(Variable, Root);
        }

        public string Root { get; }

        public string PathOf(params string[] parts)
        {
            return Path.Combine(Root, Path.Combine(parts));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, _saved);
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
