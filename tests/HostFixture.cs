using System;
using System.IO;
using PetCompanion.Example;
using Xunit;

// The engine stand-in is one process-wide scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PetCompanion.Tests
{
    /// <summary>A fresh host in its own temporary folder, run as a user runs the example.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly Host H;

        protected HostTest()
        {
            string root = Path.Combine(Path.GetTempPath(), "petcompanion-test-" + Guid.NewGuid().ToString("N"));
            H = new Host(root);
        }

        /// <summary>Runs the command lines and returns all they printed.</summary>
        protected string Run(params string[] lines)
        {
            var all = "";
            foreach (string l in lines) all += H.Run(l);
            return all;
        }

        protected string AllLog => string.Join("\n", H.Log.ToArray());

        public void Dispose()
        {
            H.Dispose();
            try { Directory.Delete(H.Root, true); } catch (IOException) { }
        }
    }
}
