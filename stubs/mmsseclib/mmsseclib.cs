// Stand-in for mmsseclib, the Windows security library (accounts and ACLs) that the Vault
// Server setup uses to grant the IIS identity access to its folders. There are no Windows
// ACLs here: each call checks that the path exists, as Windows does, and writes one line
// (call, account, rights, inheritance, path) to Console, which the installer logs.
namespace mmsseclib {
	using System;
	using System.IO;

	public enum SecuredObjectType { File }

	public enum AccessRights { FullControl }

	[Flags]
	public enum AceInheritanceFlags { None = 0, ContainerInherit = 1, ObjectInherit = 2 }

	public class WindowsUser {
		public WindowsUser(string name)
		{
			FullName = name;
		}

		public string FullName { get; private set; }
	}

	public class SecuredObject {
		public SecuredObject(string path, SecuredObjectType type)
		{
			if( !Directory.Exists( path ) && !File.Exists( path ) )
			{
				throw new FileNotFoundException( "The system cannot find the file specified.", path );
			}
			Permissions = new Permissions( path );
		}

		public Permissions Permissions { get; private set; }
	}

	public class Permissions {
		private string _path;

		internal Permissions(string path)
		{
			_path = path;
		}

		public void SetAccess(WindowsUser user, AccessRights rights, AceInheritanceFlags inheritance)
		{
			Log( "SetAccess", user, rights, inheritance );
		}

		public void GrantAccess(WindowsUser user, AccessRights rights, AceInheritanceFlags inheritance)
		{
			Log( "GrantAccess", user, rights, inheritance );
		}

		private void Log(string call, WindowsUser user, AccessRights rights, AceInheritanceFlags inheritance)
		{
			Console.WriteLine( "mmsseclib {0}: {1} {2} {3} {4}", call, user.FullName, rights, inheritance, _path );
		}
	}
}
