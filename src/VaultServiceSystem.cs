namespace VaultService {
	#region using

	using System;
	using System.Resources;

	using Microsoft.Win32;

	using VaultLib;

	#endregion using

	public class VaultServiceSystem {

		private const string _sgKey = "SOFTWARE\\DorlaRen\\Vault Server";

		private static ResourceManager _resources = new ResourceManager( "VaultService.Strings", typeof(VaultServiceSystem).Assembly );

		/// <summary>
		/// Encrypts under the CryptoInitVector and CryptoKey that the setup wrote to the
		/// registry, so that the service can read the value back.
		/// </summary>
		public static string EncryptVaultString(string plainText)
		{
			RegistryKey reg = Registry.LocalMachine.OpenSubKey( _sgKey );
			try
			{
				string iv = (string) reg.GetValue( "CryptoInitVector" );
				string key = (string) reg.GetValue( "CryptoKey" );
				return new VaultCrypto( iv, key ).Encrypt( plainText );
			}
			finally
			{
				reg.Close();
			}
		}

		public static string GetVaultResourceString(string name)
		{
			return _resources.GetString( name );
		}
	}
}
