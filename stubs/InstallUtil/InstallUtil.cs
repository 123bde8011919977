// Stand-in for InstallUtil.exe, the host that runs an assembly's installers. Mono's own
// installutil passes no parameters, and its InstallContext keeps the leading '/' of each name
// and lowercases the values, so this one fills the Context itself. A bare /NAME is "true", the
// one value that Mono's InstallContext.IsParameterTrue accepts.
//   mono InstallUtil.exe [/u] [/NAME=value ...] path/to/CustomActions.dll
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

static class InstallUtil
{
	static int Main(string[] args)
	{
		bool uninstall = false;
		string assemblyPath = null;
		List<string> parameters = new List<string>();
		foreach (string arg in args)
		{
			if (arg == "/u" || arg == "-u")
				uninstall = true;
			else if (File.Exists(arg))
				assemblyPath = Path.GetFullPath(arg);
			else if (arg.StartsWith("/") || arg.StartsWith("-"))
				parameters.Add(arg.Substring(1));
		}
		if (assemblyPath == null)
		{
			Console.Error.WriteLine("usage: InstallUtil.exe [/u] [/NAME=value ...] assembly.dll");
			return 2;
		}

		List<Installer> installers = new List<Installer>();
		foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
		{
			RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
			if (typeof(Installer).IsAssignableFrom(type) && run != null && run.RunInstaller)
			{
				Installer installer = (Installer)Activator.CreateInstance(type);
				installer.Context = new InstallContext();
				foreach (string parameter in parameters)
				{
					int eq = parameter.IndexOf('=');
					installer.Context.Parameters[eq < 0 ? parameter : parameter.Substring(0, eq)] = eq < 0 ? "true" : parameter.Substring(eq + 1);
				}
				installers.Add(installer);
			}
		}

		string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
		return uninstall ? Uninstall(installers, statePath) : Install(installers, statePath);
	}

	static int Install(List<Installer> installers, string statePath)
	{
		Hashtable[] states = new Hashtable[installers.Count];
		for (int i = 0; i < installers.Count; i++)
		{
			states[i] = new Hashtable();
			try
			{
				installers[i].Install(states[i]);
			}
			catch (Exception e)
			{
				// Messages go to Console only, whereas the real InstallUtil.exe also writes them
				// to an .InstallLog file beside the assembly.
				Console.WriteLine("An exception occurred during the Install phase: {0}", e.Message);
				for (int j = i; j >= 0; j--)
				{
					try
					{
						installers[j].Rollback(states[j]);
					}
					catch (Exception r)
					{
						Console.WriteLine("An exception occurred during the Rollback phase: {0}", r.Message);
					}
				}
				Console.WriteLine("The install has been rolled back.");
				return 1;
			}
		}

		for (int i = 0; i < installers.Count; i++)
		{
			try
			{
				installers[i].Commit(states[i]);
			}
			catch (Exception e)
			{
				Console.WriteLine("An exception occurred during the Commit phase: {0}", e.Message);
				return 1;
			}
		}

		using (FileStream fs = File.Create(statePath))
		{
			new BinaryFormatter().Serialize(fs, states);
		}
		Console.WriteLine("The install has completed.");
		return 0;
	}

	static int Uninstall(List<Installer> installers, string statePath)
	{
		Hashtable[] states = null;
		if (File.Exists(statePath))
		{
			using (FileStream fs = File.OpenRead(statePath))
			{
				states = (Hashtable[])new BinaryFormatter().Deserialize(fs);
			}
		}
		int result = 0;
		for (int i = installers.Count - 1; i >= 0; i--)
		{
			try
			{
				installers[i].Uninstall(states == null ? null : states[i]);
			}
			catch (Exception e)
			{
				Console.WriteLine("An exception occurred during the Uninstall phase: {0}", e.Message);
				result = 1;
			}
		}
		File.Delete(statePath);
		Console.WriteLine("The uninstall has completed.");
		return result;
	}
}
