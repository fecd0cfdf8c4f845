// Stand-in for InstallUtil's uninstall (/u), which Mono's installutil.exe does not carry out:
// it runs each installer of the assembly, nothing more. Install stays with Mono's installutil.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2 || args[0] != "/u")
			{
				Console.Error.WriteLine("usage: InstallUtil /u ASSEMBLY");
				return 2;
			}
			foreach (Type type in Assembly.LoadFrom(args[1]).GetTypes())
			{
				RunInstallerAttribute attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (attribute != null && attribute.RunInstaller && typeof(Installer).IsAssignableFrom(type))
				{
					((Installer)Activator.CreateInstance(type)).Uninstall(new Hashtable());
				}
			}
			return 0;
		}
	}
}
