using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// The registry, Console and the windows are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomActions.Tests
{
	static class Host
	{
		public static readonly string Root = FindRoot();

		static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "CustomActions.slnx")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ca-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// The Vault Server install folder in a fresh root, with the shipped shadow folder config
		// beside it; returns the install folder, ending in '/'.
		public static string VaultFolders()
		{
			string root = NewFolder();
			string shadow = Path.Combine(root, "VaultShadowFolder");
			Directory.CreateDirectory(shadow);
			Directory.CreateDirectory(Path.Combine(root, "VaultService"));
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VaultShadowFolder.config"), Path.Combine(shadow, "VaultShadowFolder.config"));
			return Path.Combine(root, "VaultService") + "/";
		}

		// The add-in's payload in TARGETDIR, each file holding "payload <its name>".
		public static void AddInPayload(string target)
		{
			Directory.CreateDirectory(Path.Combine(target, "ProjectBin"));
			foreach (string name in new[] { "ProjectBin/Microsoft.TeamFoundation.OfficeIntegration.Common.dll", "ProjectBin/Microsoft.TeamFoundation.OfficeIntegration.Project.dll", "psm_oms.dll", "Interop.ProductStudio.dll", "ReadMe.htm" })
				File.WriteAllText(Path.Combine(target, name), "payload " + name);
		}

		// Gives the installer a Context as the host does, from NAME=value pairs.
		public static T WithContext<T>(T installer, params string[] args) where T : Installer
		{
			installer.Context = new InstallContext();
			foreach (string arg in args)
			{
				int eq = arg.IndexOf('=');
				installer.Context.Parameters[arg.Substring(0, eq)] = arg.Substring(eq + 1);
			}
			return installer;
		}

		// Runs an installer step. The Vault setup points Console at its log and leaves the log
		// open; both are undone here, so that the next step in this process can write it again.
		public static Exception Run(Action step)
		{
			TextWriter stdout = Console.Out;
			try
			{
				step();
				return null;
			}
			catch (Exception e)
			{
				return e;
			}
			finally
			{
				if (Console.Out != stdout)
					Console.Out.Dispose();
				Console.SetOut(stdout);
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}
	}

	/// <summary>
	/// Answers the modal dialogs that the installers show, in order, from a WinForms timer on
	/// the test's thread, and keeps their titles.
	/// </summary>
	sealed class Dialogs : IDisposable
	{
		readonly Queue<Func<Form, DialogResult>> _answers;
		readonly HashSet<Form> _answered = new HashSet<Form>();
		readonly Timer _timer = new Timer { Interval = 200 };
		public readonly List<string> Titles = new List<string>();

		public Dialogs(params Func<Form, DialogResult>[] answers)
		{
			_answers = new Queue<Func<Form, DialogResult>>(answers);
			_timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					if (!form.Modal || !form.Visible || !_answered.Add(form))
						continue;
					Titles.Add(form.Text);
					form.DialogResult = _answers.Count > 0 ? _answers.Dequeue()(form) : DialogResult.Cancel;
				}
			};
			_timer.Start();
		}

		public static Func<Form, DialogResult> Answer(DialogResult result)
		{
			return form => result;
		}

		public void Dispose()
		{
			_timer.Dispose();
		}
	}

	/// <summary>stubs/sqlserver on a free port, in a fresh folder.</summary>
	sealed class SqlServer : IDisposable
	{
		public const string SaPassword = "Sa-secret1";
		readonly Process _process;
		public readonly int Port;

		public SqlServer(string version = "8.00.2039")
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			ProcessStartInfo info = new ProcessStartInfo("python3", string.Format(
				"stubs/sqlserver/sqlserver.py --port {0} --data \"{1}\" --sa-password {2} --version {3}",
				Port, Host.NewFolder(), SaPassword, version));
			info.WorkingDirectory = Host.Root;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			_process = Process.Start(info);
			_process.StandardOutput.ReadLine();
		}

		public string Instance
		{
			get { return "127.0.0.1," + Port; }
		}

		public System.Data.SqlClient.SqlConnection Connect(string database = "master", string user = "sa", string password = SaPassword)
		{
			var conn = new System.Data.SqlClient.SqlConnection(string.Format(
				"Server={0}; Database={1}; UID={2}; PWD={3}; Pooling=false", Instance, database, user, password));
			conn.Open();
			return conn;
		}

		public object Scalar(string sql, string database = "sgvault")
		{
			using (var conn = Connect(database))
				return new System.Data.SqlClient.SqlCommand(sql, conn).ExecuteScalar();
		}

		public void Dispose()
		{
			_process.Kill();
			_process.WaitForExit();
		}
	}
}
