/*
 * These tests run the packer exe as a separate mono process against a fresh temporary copy of the
 * example tree, then check the files it leaves behind. Each test calls CopyExample first, so no
 * run sees another's edits. RunPacker is then called with an MSBuild folder and version "2.3.4".
 * The success tests look for stamped AssemblyInfo lines, rebuilt DLL versions, the manifest
 * version, the template output and the new release note. The failure cases break the copy
 * beforehand, then expect a nonzero exit, a message, and the example's 1.0.0 note left untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LogoAppPacker.Tests
{
    public class PackerTests
    {
        /// <summary>
        /// Four ".." steps from the test output folder reach the repository root, which holds the
        /// example and stubs folders used below.
        /// </summary>
        private static string _repoPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// {0} takes the bare version, so the example's "LogoApp 1.0.0" lines must become "LogoApp
        /// 2.3.4" after stamping.
        /// </summary>
        private static string _informationalVersionLine = "[assembly: AssemblyInformationalVersion(\"LogoApp {0}\")]";

        [Fact]
        public void PacksTheWholeExample()
        {
            var root = CopyExample();

            string output;
            Assert.True(RunPacker(root, Path.Combine(_repoPath, "stubs"), "2.3.4", out output) == 0, output);

            // Assert.Contains over the array of lines needs one whole line to match exactly, so
            // any extra spacing in a stamped line fails.
            foreach (var project in new string[] { "NAF.Plugin", "NAF.Plugin.UI", "LogoAppFor2017", "LogoAppFor2017.Runner" })
            {
                Assert.Contains(string.Format(_informationalVersionLine, "2.3.4"), File.ReadAllLines(Path.Combine(root, project, "Properties", "AssemblyInfo.cs")));
            }
            // The copied DLLs carry the new version only if the stamp came before the build and the copy after it.
            Assert.Equal("LogoApp 2.3.4", FileVersionInfo.GetVersionInfo(Path.Combine(root, "LogoAppFor2017", "Lib", "NAF.Plugin.dll")).ProductVersion);
            Assert.Equal("LogoApp 2.3.4", FileVersionInfo.GetVersionInfo(Path.Combine(root, "LogoAppFor2017", "Lib", "NAF.Plugin.UI.dll")).ProductVersion);
            // The manifest's Identity must carry the bare version, without the "LogoApp" prefix
            // the assemblies use.
            Assert.Contains("<Identity Id=\"81F0C0C3-29B2-48A9-B9DA-8561890DFC82\" Version=\"2.3.4\"", File.ReadAllText(Path.Combine(root, "LogoTemplatePack", "source.extension.vsixmanifest")));
            Assert.True(File.Exists(Path.Combine(root, "LogoTemplatePack", "bin", "Release", "net48", "LogoPluginProject.dll")));

            var notes = Directory.GetFiles(Path.Combine(root, "_RELEASE"));
            // Exactly one file may remain, so the 1.0.0 note must be gone; dots become
            // underscores, so 2.3.4 gives Version_2_3_4.txt.
            Assert.Equal(new string[] { Path.Combine(root, "_RELEASE", "Version_2_3_4.txt") }, notes);
            Assert.Equal("LogoApp Product Version 2.3.4 versiyonu ile guncellenmistir", File.ReadAllText(notes[0]));
        }

        /// <summary>
        /// Each case breaks the copy one way: it deletes an AssemblyInfo, deletes the manifest, or
        /// adds a file that doesn't compile; the third value must appear in the output.
        /// </summary>
        [Theory]
        [InlineData(@"NAF.Plugin/Properties/AssemblyInfo.cs", null, "DesktopApp Assembly.cs not found!")]
        [InlineData(@"LogoTemplatePack/source.extension.vsixmanifest", null, "DesktopApp source.extension.vsixmanifest not found: ")]
        [InlineData(@"NAF.Plugin/Broken.cs", "class Broken {", "Build Error")]
        public void StopsBeforeTheReleaseNote(string file, string content, string message)
        {
            var root = CopyExample();
            // A null content removes the file, any other writes it.
            if (content == null)
                File.Delete(Path.Combine(root, file));
            else
                File.WriteAllText(Path.Combine(root, file), content);

            string output;
            Assert.NotEqual(0, RunPacker(root, Path.Combine(_repoPath, "stubs"), "2.3.4", out output));
            Assert.Contains(message, output);
            // Only the compile case writes a file, and the build error must name it.
            if (content != null)
                Assert.Contains("Broken.cs", output);
            // The old note still being the only file shows the packer stopped before touching
            // _RELEASE.
            Assert.Equal(new string[] { Path.Combine(root, "_RELEASE", "Version_1_0_0.txt") }, Directory.GetFiles(Path.Combine(root, "_RELEASE")));
        }

        [Fact]
        public void PacksWhileTheBuildToolFillsItsErrorOutput()
        {
            var root = CopyExample();
            // The tool writes more to its error output than a pipe holds, then builds as the stub does.
            var toolsPath = Path.Combine(root, "tools");
            Directory.CreateDirectory(toolsPath);
            // At 8 bytes a line, 100000 lines make 800000 bytes; exec hands the arguments and the
            // exit code to the stub.
            File.WriteAllText(Path.Combine(toolsPath, "MSBuild.exe"), string.Format("#!/bin/sh\nyes warning | head -n 100000 >&2\nexec \"{0}\" \"$@\"\n", Path.Combine(_repoPath, "stubs", "MSBuild.exe")));
            // The script is written without the execute bit; waiting makes sure chmod has finished
            // before the packer starts it.
            Process.Start("chmod", "+x \"" + Path.Combine(toolsPath, "MSBuild.exe") + "\"").WaitForExit();

            string output;
            Assert.True(RunPacker(root, toolsPath, "2.3.4", out output) == 0, output);
            Assert.True(File.Exists(Path.Combine(root, "_RELEASE", "Version_2_3_4.txt")));
        }

        /// <summary>
        /// Directories are created first so each File.Copy finds its folder; every path is rebuilt
        /// by swapping the example prefix for the new random temp root.
        /// </summary>
        private static string CopyExample()
        {
            var examplePath = Path.Combine(_repoPath, "example");
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (var directory in Directory.GetDirectories(examplePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(root + directory.Substring(examplePath.Length));
            }
            foreach (var file in Directory.GetFiles(examplePath, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, root + file.Substring(examplePath.Length));
            }
            return root;
        }

        /// <summary>
        /// Runs the built exe as a user does, from the packer's folder beside the projects, with
        /// the given MSBuild folder. A run that has not ended in three minutes is killed and fails.
        /// </summary>
        private static int RunPacker(string root, string msBuildToolsPath, string version, out string output)
        {
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogoAppPacker.exe"), msBuildToolsPath, version));
            startInfo.WorkingDirectory = Path.Combine(root, "LogoAppPacker");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // MONO_IOMAP=all has Mono fold path case and backslashes, so Windows-style paths
            // resolve on this system.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // block the child while WaitForExit runs.
                var error = process.StandardError.ReadToEndAsync();
                var standardOutput = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    output = "The packer did not end in three minutes.";
                    return -1;
                }
                // Standard output comes first, then errors, so message asserts search both.
                output = standardOutput.Result + error.Result;
                return process.ExitCode;
            }
        }
    }
}
