using System;
using System.Diagnostics;
using System.IO;

namespace Ru.RenleRen.Tests
{
    // Runs the built program as a user would, in a temporary folder of its own.
    public sealed class Run : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("imageutils-").FullName;

        public string Path(string name) => System.IO.Path.Combine(Dir, name);

        // Runs ImageUtils with the given arguments in Dir; returns the exit code and what it printed.
        public (int Code, string Output) Exec(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "ImageUtils.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output + err.Result);
        }

        // Writes a file under Dir, creating its folders.
        public string Write(string name, byte[] data)
        {
            var path = Path(name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
