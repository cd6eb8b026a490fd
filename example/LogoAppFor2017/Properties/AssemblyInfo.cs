using System.Reflection;

[assembly: AssemblyTitle("LogoAppFor2017")]
[assembly: AssemblyInformationalVersion("LogoApp 1.0.0")]
