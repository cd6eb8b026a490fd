/*
 * Builds and stamps a release of the plugin. Main reads the MSBuild folder and product version
 * from the command line, writes that version into four AssemblyInfo files and the VSIX manifest,
 * builds the two library projects, copies their DLLs into the app's Lib folder, builds the VSIX
 * project, and then leaves one version marker text file in the release folder. The rewrite methods
 * read the shared static _productVersion, so it has to be set before they run. All paths are
 * relative to the current working directory, and any failure throws and stops the later steps.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Windows;

namespace LogoAppPacker
{
    class Program
    {
        /// <summary>
        /// Index i here pairs with _nafDllCsProjPaths[i] and with key i of _NAFDllsPaths, so all
        /// three must keep the same order and length.
        /// </summary>
        private static string[] _LibSourceAssemblyInfoPaths = new string[]
        {
            @"..\NAF.Plugin\Properties\AssemblyInfo.cs",
            @"..\NAF.Plugin.UI\Properties\AssemblyInfo.cs"
        };
        private static string[] _nafDllCsProjPaths = new string[]
        {
            @"..\NAF.Plugin\NAF.Plugin.csproj",
            @"..\NAF.Plugin.UI\NAF.Plugin.UI.csproj"
        };
        /// <summary>
        /// Element 0 is the built DLL and element 1 is its copy in the app's Lib folder, which is
        /// overwritten on every run.
        /// </summary>
        private static Dictionary<int, string[]> _NAFDllsPaths = new Dictionary<int, string[]>()
        {
            { 0, new string[] { @"..\_NAFDlls\NAF.Plugin.dll", @"..\LogoAppFor2017\Lib\NAF.Plugin.dll" } },
            { 1, new string[] { @"..\_NAFDlls\NAF.Plugin.UI.dll", @"..\LogoAppFor2017\Lib\NAF.Plugin.UI.dll" } }
        };
        /// <summary>
        /// These files get the new version but are never compiled by this program.
        /// </summary>
        private static string[] _targetProjectsAssemblyInfoPaths = new string[]
        {
            @"..\LogoAppFor2017\Properties\AssemblyInfo.cs",
            @"..\LogoAppFor2017.Runner\Properties\AssemblyInfo.cs"
        };
        private static string LogoPluginProjectCsProjFile = @"..\LogoTemplatePack\LogoPluginProject.csproj";

        /// <summary>
        /// Main replaces this with args[0]. It must be the folder that holds MSBuild.exe, because
        /// BuildProject appends \MSBuild.exe to it.
        /// </summary>
        private static string _msBuildPath = @"C:\Program Files (x86)\MSBuild\14.0\bin";
        private static string _productVersion;
        private static string _vsixManifestFilePath = @"..\LogoTemplatePack\source.extension.vsixmanifest";

        static void Main(string[] args)
        {
            // For example, the arguments "C:\...\bin" 1.2.3 make 1.2.3 the version used by every
            // later step.
            _msBuildPath = args[0];
            _productVersion = args[1];

            Console.WriteLine("Step 1 - Setting Version For All Items");
            // This has to run first, so the libraries are rebuilt and the manifest is stamped
            // before step 2 packages them.
            UpdateVersionInformationOnAllItems();


            Console.WriteLine("Step 2 - Compiling Vsix Package");
            CompileVsix(_msBuildPath, LogoPluginProjectCsProjFile, "LogoPluginProject");


            Console.WriteLine("Step 3 - Version File Save");
            WriteVersionInfo(@"..\_RELEASE", _productVersion);


            Console.WriteLine("Vsix Generation Completed!");
        }

        private static void CompileVsix(string msBuildPath, string csProjPath, string assemblyName)
        {
            BuildProject(msBuildPath, csProjPath, assemblyName);
        }

        private static void UpdateVersionInformationOnAllItems()
        {
            // The counter indexes the parallel path arrays. Each DLL is copied straight after its
            // own build, so Lib gets the fresh output.
            var counter = 0;
            foreach (string item in _LibSourceAssemblyInfoPaths)
            {
                ChangeAssemblyProductVersionAndCompile(item, _msBuildPath, _nafDllCsProjPaths[counter], true);
                File.Copy(_NAFDllsPaths[counter][0], _NAFDllsPaths[counter][1], true);
                counter++;
            }

            // Passing a null project path is harmless here, because BuildProject is only called
            // when compile is true.
            ChangeAssemblyProductVersionAndCompile(_targetProjectsAssemblyInfoPaths[0], _msBuildPath, null, false);
            ChangeAssemblyProductVersionAndCompile(_targetProjectsAssemblyInfoPaths[1], _msBuildPath, null, false);

            ChangeVsixManifestVersion(_vsixManifestFilePath);
        }

        /// <summary>
        /// Reads ProductVersion from VersionInfo.json in the working directory and throws if the
        /// value is empty.
        /// </summary>
        private static void InitializeParameters()
        {
            var jsonText = File.ReadAllText("VersionInfo.json");
            var versionInfo = JsonConvert.DeserializeObject<JObject>(jsonText);
            _productVersion = versionInfo["ProductVersion"].ToString();

            if (string.IsNullOrEmpty(_productVersion))
            {
                throw new Exception("Version information is missing");
            }
        }

        /// <summary>
        /// Every line that contains the attribute prefix is replaced by a regenerated line with no
        /// indentation, and all other lines are kept as they are. For example, version 1.2.3 gives
        /// [assembly: AssemblyInformationalVersion("LogoApp 1.2.3")]. An empty file is written back
        /// empty, and a missing file throws.
        /// </summary>
        public static void ChangeAssemblyProductVersionAndCompile(string assemblyInfoFile, string msBuildPath, string csProjPath, bool compile)
        {
            if (File.Exists(assemblyInfoFile))
            {
                var fileContents = new List<string>();
                var lines = File.ReadAllLines(assemblyInfoFile);

                if (lines != null && lines.Any())
                {
                    foreach (var line in lines)
                    {
                        if (line.Contains("[assembly: AssemblyInformationalVersion"))
                        {
                            var versionLine = string.Format("[assembly: AssemblyInformationalVersion(\"LogoApp {0}\")]", _productVersion);
                            fileContents.Add(versionLine);
                        }
                        else
                        {
                            fileContents.Add(line);
                        }
                    }
                }

                // The file is written before the build, so the compiled assembly carries the new
                // version.
                File.WriteAllLines(assemblyInfoFile, fileContents);

                if(compile)
                    BuildProject(msBuildPath, csProjPath, assemblyInfoFile);
            }
            else
            {
                throw new Exception("DesktopApp Assembly.cs not found!");
            }
        }

        /// <summary>
        /// Any line holding the identity element with this fixed Id is replaced by a
        /// four-space-indented line. That line also resets the Language and Publisher attributes,
        /// so version 1.2.3 gives Version="1.2.3". Other lines pass through unchanged.
        /// </summary>
        public static void ChangeVsixManifestVersion(string vsixManifestFilePath)
        {
            if (File.Exists(vsixManifestFilePath))
            {
                var fileContents = new List<string>();
                var lines = File.ReadAllLines(vsixManifestFilePath);

                if (lines != null && lines.Any())
                {
                    foreach (var line in lines)
                    {
                        if (line.Contains("<Identity Id=\"81F0C0C3-29B2-48A9-B9DA-8561890DFC82\" Version="))
                        {
                            var versionLine = string.Format("    <Identity Id=\"81F0C0C3-29B2-48A9-B9DA-8561890DFC82\" Version=\"{0}\" Language=\"en-US\" Publisher=\"Contoso Software\" />", _productVersion);
                            fileContents.Add(versionLine);
                        }
                        else
                        {
                            fileContents.Add(line);
                        }
                    }
                }

                File.WriteAllLines(vsixManifestFilePath, fileContents);
            }
            else
            {
                // The message includes the working directory because the manifest path is
                // relative.
                throw new Exception("DesktopApp source.extension.vsixmanifest not found: " + vsixManifestFilePath + " currentPath: " + Directory.GetCurrentDirectory());
            }
        }

        /// <summary>
        /// Runs MSBuild in Release configuration on the project, with no window. A nonzero exit
        /// code throws with the captured standard output. projectName is used only in that message.
        /// </summary>
        public static void BuildProject(string msBuildToolsPath, string csProjPath, string projectName)
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.FileName = msBuildToolsPath + @"\MSBuild.exe";
            // The quotes keep a project path with spaces as one argument.
            startInfo.Arguments = "\"" + csProjPath + "\"" + " /p:Configuration=Release";
            process.StartInfo = startInfo;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            process.BeginErrorReadLine();

            // Standard error is read in the background and standard output to the end before
            // WaitForExit, so neither full pipe can block MSBuild while this process waits for it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            int exitCode = process.ExitCode;
            process.Dispose();
            if (exitCode != 0)
            {
                throw new Exception(string.Format("Build Error {0} project build failed Details {1}", projectName, output));
            }
        }

        public static void WriteVersionInfo(string mainPath, string version)
        {
            var fileContent = string.Format("LogoApp Product Version {0} versiyonu ile guncellenmistir", version);
            // Dots become underscores, so 1.2.3 gives Version_1_2_3.txt inside mainPath.
            var fileName = Path.Combine(mainPath, string.Format("Version_{0}.txt", version.Replace(".","_")));

            //rel klasorundeki tum textleri siliyoruz
            var textFiles = Directory.GetFiles(mainPath, "*.txt", SearchOption.TopDirectoryOnly);
            // Only top-level .txt files are matched, so after the write the new version file is
            // the only one left there.
            if (textFiles != null && textFiles.Any())
            {
                foreach (var item in textFiles)
                {
                    File.Delete(item);
                }
            }

            File.WriteAllText(fileName, fileContent);
        }
    }
}
