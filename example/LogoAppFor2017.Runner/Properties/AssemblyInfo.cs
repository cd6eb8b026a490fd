using System.Reflection;

[assembly: AssemblyTitle("LogoAppFor2017.Runner")]
[assembly: AssemblyInformationalVersion("LogoApp 1.0.0")]
