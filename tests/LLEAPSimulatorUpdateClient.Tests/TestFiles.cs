/*
 * Gives each test a new, uniquely named folder under the temp path and writes files into it. A
 * file gets either the given bytes or a given number of random bytes. Dispose removes the folder
 * with all its contents.
 */
using System;
using System.IO;

namespace LLEAPSimulatorUpdateClient.Tests
{
    /// <summary>
    /// A folder of its own for a test's files, deleted afterwards.
    /// </summary>
    internal sealed class TestFiles : IDisposable
    {
        public TestFiles()
        {
            Folder = Path.Combine(Path.GetTempPath(), "lsuc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public string Write(string name, byte[] content)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        public string Write(string name, int size)
        {
            var content = new byte[size];
            // The generator is seeded from the name's hash, so the bytes depend on the name.
            new Random(name.GetHashCode()).NextBytes(content);
            return Write(name, content);
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
