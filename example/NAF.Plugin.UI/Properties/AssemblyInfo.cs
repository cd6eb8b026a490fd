using System.Reflection;

[assembly: AssemblyTitle("NAF.Plugin.UI")]
[assembly: AssemblyInformationalVersion("LogoApp 1.0.0")]
