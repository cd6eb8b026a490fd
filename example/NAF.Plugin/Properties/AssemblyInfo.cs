using System.Reflection;

[assembly: AssemblyTitle("NAF.Plugin")]
[assembly: AssemblyInformationalVersion("LogoApp 1.0.0")]
