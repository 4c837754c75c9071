// Stand-in for the host of a setup custom action (InstallUtil, or the setup's custom-action
// runner), which can't be had here. It does the host's part only:
//   InstallUtil.exe [/u] [/key=value ...] <assembly>
// creates each public [RunInstaller(true)] Installer in the assembly, hands it the /key=value
// arguments in its Context, and calls Install (keeping the state in <assembly>.InstallState),
// Rollback when Install throws, or Uninstall (/u) with the kept state.

using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace InstallUtil
{
	static class Program
	{
		static int Main(string[] args)
		{
			try
			{
				// The assembly is the last argument: on Linux its absolute path starts with '/' too.
				string assemblyPath = Path.GetFullPath(args[args.Length - 1]);
				string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
				bool uninstall = false;
				InstallContext context = new InstallContext();

				for (int i = 0; i < args.Length - 1; i++)
				{
					string arg = args[i].Substring(1);
					int equals = arg.IndexOf('=');
					if (equals < 0)
						uninstall |= arg.Equals("u", StringComparison.OrdinalIgnoreCase);
					else
						context.Parameters[arg.Substring(0, equals)] = arg.Substring(equals + 1);
				}

				BinaryFormatter formatter = new BinaryFormatter();
				Hashtable states = new Hashtable();
				if (uninstall)
					using (Stream stream = File.OpenRead(statePath))
						states = (Hashtable)formatter.Deserialize(stream);
				ArrayList started = new ArrayList();

				try
				{
					foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
					{
						RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(
							type, typeof(RunInstallerAttribute));
						if (!typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
							continue;

						Installer installer = (Installer)Activator.CreateInstance(type);
						installer.Context = context;
						if (uninstall)
						{
							installer.Uninstall((IDictionary)states[type.FullName]);
							continue;
						}
						Hashtable state = new Hashtable();
						states[type.FullName] = state;
						started.Add(installer);
						installer.Install(state);
					}
				}
				catch (Exception)
				{
					for (int i = started.Count - 1; i >= 0; i--)
					{
						Installer installer = (Installer)started[i];
						installer.Rollback((IDictionary)states[installer.GetType().FullName]);
					}
					throw;
				}

				if (uninstall)
				{
					File.Delete(statePath);
				}
				else
				{
					using (Stream stream = File.Create(statePath))
						formatter.Serialize(stream, states);
				}
				Console.WriteLine(uninstall ? "The uninstall has completed." : "The install has completed.");
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				return 1;
			}
		}
	}
}
