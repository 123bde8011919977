namespace VaultLib {
	#region using

	using System;
	using System.Security.Cryptography;
	using System.Text;

	#endregion using

	/// <summary>
	/// Symmetric encryption (Rijndael/AES, CBC) of the strings that the service reads back,
	/// such as the vault user's password in Web.config.
	/// </summary>
	public class VaultCrypto {

		#region members

		byte[] _iv = null;
		byte[] _key = null;

		#endregion members

		#region constructors

		// Any text serves as IV or key: the bytes are derived from it by hashing, so the
		// registry values and the shadow folder's placeholders work alike.
		public VaultCrypto(string initVector, string key)
		{
			using( MD5 md5 = MD5.Create() )
			{
				_iv = md5.ComputeHash( Encoding.UTF8.GetBytes( initVector ) );
			}
			using( SHA256 sha = SHA256.Create() )
			{
				_key = sha.ComputeHash( Encoding.UTF8.GetBytes( key ) );
			}
		}

		#endregion constructors

		#region key generation

		public static string GenerateInitialVector()
		{
			return GenerateRandom( 16 );
		}

		public static string GenerateKey()
		{
			return GenerateRandom( 32 );
		}

		private static string GenerateRandom( int nBytes )
		{
			byte[] bytes = new byte[nBytes];
			using( RandomNumberGenerator rng = RandomNumberGenerator.Create() )
			{
				rng.GetBytes( bytes );
			}
			return Convert.ToBase64String( bytes );
		}

		#endregion key generation

		#region encryption

		public string Encrypt(string plainText)
		{
			using( Rijndael alg = Rijndael.Create() )
			{
				alg.Mode = CipherMode.CBC;
				alg.Padding = PaddingMode.PKCS7;
				using( ICryptoTransform enc = alg.CreateEncryptor( _key, _iv ) )
				{
					byte[] data = Encoding.UTF8.GetBytes( plainText );
					return Convert.ToBase64String( enc.TransformFinalBlock( data, 0, data.Length ) );
				}
			}
		}

		#endregion encryption
	}

	/// <summary>
	/// The one-way password hash that tblusers stores.
	/// </summary>
	public class VaultUserCrypt {

		// The login salts the hash, so two users with one password get different hashes.
		public static string HashPassword(string login, string password)
		{
			using( SHA256 sha = SHA256.Create() )
			{
				byte[] hash = sha.ComputeHash( Encoding.UTF8.GetBytes( login + ":" + password ) );
				return Convert.ToBase64String( hash );
			}
		}
	}

	public class Misc {

		/// <summary>
		/// A hash of a repository path that stays the same on every runtime and bitness, unlike
		/// String.GetHashCode, since the database keeps it (folderpathhash, fullpathhash).
		/// </summary>
		public static int GetStringHashCode(string str)
		{
			unchecked
			{
				int hash = 5381;
				foreach( char c in str )
				{
					hash = ( ( hash << 5 ) + hash ) ^ c;
				}
				return hash;
			}
		}
	}
}
