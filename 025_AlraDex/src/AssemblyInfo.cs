using System.Reflection;

[assembly: AssemblyVersion("1.23.4.0")]
