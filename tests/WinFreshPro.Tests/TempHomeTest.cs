using System;
using System.IO;

// The tests share one temporary home (settings, registry, application data), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WinFreshPro.Tests
{
    /// <summary>
    /// Every test runs under the temporary HOME that the README's command gives it, never the user's.
    /// </summary>
    public abstract class TempHomeTest
    {
        protected static readonly string Home = Environment.GetEnvironmentVariable("HOME") ?? "";

        protected TempHomeTest()
        {
            if (!Home.StartsWith(Path.GetTempPath().TrimEnd('/') + "/", StringComparison.Ordinal))
                throw new InvalidOperationException("Run the tests with a temporary HOME, as the README's command does.");
        }

        /// <summary>A new empty folder under the temporary home.</summary>
        protected static string NewDir(string name)
        {
            var dir = Path.Combine(Home, "t", name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
