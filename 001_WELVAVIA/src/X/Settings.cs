/*
 * Holds client configuration read from an Options table of name and value rows through Query, plus
 * key material read from PEM files in the account folder. Load reads the options, requires the key
 * files, loads the keys and fills in limits, writing defaults back through SetOption. Writes try
 * an update and fall back to an insert; reads convert the stored text to the wanted type, and
 * missing or empty options become the type's default.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;



namespace WELVAVIA.X
{
	public class Settings
	{
		public IPEndPoint ServerAddress;
		public IPEndPoint ProxyServerAddress;
		public Boolean ProxyServerEnabled;

		public ulong UserUniqueId;
		public string Email;
		public string UserName;
		public string DeviceName;
		public string CheckSumFilePath;

		public Boolean SaFEnabled;

		public string ServerPublicKey;
		public string PrivateKey;
		public string PublicKey;
		public string DefaultKey;

		public int MaxMethodWait;
		public int KeepAliveTimer;
		public int ConnectTimeout;
		public Boolean PermanentDelete;
		public Boolean DisableStunt;

		public Settings ()
		{
			// Loopback on port 446 until a caller overwrites this public field.
			ServerAddress = new IPEndPoint (IPAddress.Loopback, 446);
		}

		public P2PError Load(string accountFolder, ref string errorMessage)
		{
			UserUniqueId = GetOptionUInt64 ("UserUniqueId");
			Email = GetOption ("Email");
			UserName = GetOption ("UserName");
			DeviceName = GetOption ("DeviceName");
            SaFEnabled = GetOptionInt("EnableStoreAndForward") == 1;
			ProxyServerEnabled = (GetOptionInt ("ProxyServerEnabled") == 1);

			if (!System.IO.File.Exists (System.IO.Path.Combine (accountFolder, "serverPubKey.pem"))) {
				errorMessage = "Missing " + System.IO.Path.Combine (accountFolder, "serverPubKey.pem");
				return P2PError.InvalidParameterError;
			}

			// The private and public key files are required only when a user id is set;
			// serverPubKey.pem and defaultKey.pem are always required.
			if (UserUniqueId != 0 && !System.IO.File.Exists (System.IO.Path.Combine (accountFolder, "privateKey.pem"))) {
				errorMessage = "Missing " + System.IO.Path.Combine (accountFolder, "privateKey.pem");
				return P2PError.InvalidParameterError;
			}

			if (UserUniqueId != 0 && !System.IO.File.Exists (System.IO.Path.Combine (accountFolder, "publicKey.pem"))) {
				errorMessage = "Missing " + System.IO.Path.Combine (accountFolder, "publicKey.pem");
				return P2PError.InvalidParameterError;
			}

			if (!System.IO.File.Exists (System.IO.Path.Combine (accountFolder, "defaultKey.pem"))) {
				errorMessage = "Missing " + System.IO.Path.Combine (accountFolder, "defaultKey.pem");
				return P2PError.InvalidParameterError;
			}
			ServerPublicKey = Encryptor.GetPublicKey (System.IO.Path.Combine (accountFolder, "serverPubKey.pem"));
			PrivateKey = Encryptor.GetPrivateKey (System.IO.Path.Combine (accountFolder, "privateKey.pem"), "somepassword");
			PublicKey = Encryptor.GetPublicKey (System.IO.Path.Combine (accountFolder, "publicKey.pem"));
			DefaultKey = Encryptor.GetPrivateKey (System.IO.Path.Combine (accountFolder, "defaultKey.pem"), "somepassword");

			MaxMethodWait = GetOptionInt ("MaxMethodWait");
			KeepAliveTimer = GetOptionInt ("KeepAliveTimer");

			// Zero, which is also what a missing or empty option yields, is replaced by the
			// default and saved.
			if (MaxMethodWait == 0) {
				MaxMethodWait = 360000;
				SetOption ("MaxMethodWait", 360000);
			}

			if (KeepAliveTimer == 0) {
				KeepAliveTimer = 120000;
				SetOption ("KeepAliveTimer", 120000);
			}

			// Values above 120000 are clamped and saved; negative values pass through unchanged.
			if (KeepAliveTimer > 120000) {
				KeepAliveTimer = 120000;
				SetOption ("KeepAliveTimer", 120000);
			}

			PermanentDelete = (GetOptionInt ("PermanentDelete") == 1);
			DisableStunt = false;
			ConnectTimeout = 15000;
			return P2PError.Success;
		}

		public Boolean SetOption<T>(string name, T value)
		{
			return SetOption (name, value.ToString ());
		}

		public Boolean SetOption(string name, UInt64 value)
		{
			return SetOption (name, value.ToString ());
		}

		public Boolean SetOption(string name, string value)
		{
			Query query = new Query ();
			// Rows are matched by name; when the update fails or changes no row, a new row is
			// inserted. Single quotes are doubled, so the value it's is sent as 'it''s'.
			if (query.Execute ("Update Options Set Value = '" + EscapeSql (value) + "' Where Name = '" + EscapeSql (name) + "'")
				&& query.RowsAffected != 0) {
				return true;
			}

			return query.Execute ("Insert Into Options (Name, Value) Values ('" + EscapeSql (name) + "', '" + EscapeSql (value) + "')");
			   
		}

		public string GetOption(string name)
		{
			Query query = new Query ();
			// No matching row comes back as null and is turned into an empty string.
			string value = query.ExecuteScalar<string> ("Select Value From Options Where Name = '" + EscapeSql (name) + "'");
			if (value == null) {
				return "";
			}

			return value;
		}

		private static string EscapeSql(string text)
		{
			return text == null ? text : text.Replace ("'", "''");
		}

		public T GetOption<T>(string name)
		{
			string value = GetOption (name);
			// Missing and empty both give default(T), which is 0 for numbers; text that cannot be
			// converted makes Convert.ChangeType throw.
			if (string.IsNullOrEmpty (value)) {
				return default(T);
			}

			return (T)Convert.ChangeType (value, typeof(T));
		}

		public Int32 GetOptionInt(string name)
		{
			return GetOption<Int32> (name);
		}

		public UInt64 GetOptionULong(string name)
		{
			return GetOption<UInt64> (name);
		}

		public UInt64 GetOptionUInt64(string name)
		{
			return GetOption<UInt64> (name);
		}

		public Boolean CreateProxyServerAddress()
		{
			//Load IP Address.
			string name = GetOption("ProxyServerAddress");

			if (string.IsNullOrEmpty (name)) {
				Logger.Add("ProxyServerAddress is empty", true, false);
				return false;
			}

			try {
				//Load Port.
				int port = GetOptionInt("ProxyServerPort");

				// GetOptionInt runs inside the try, so a non-numeric port throws into the catch
				// below and is logged as a resolve failure.
				if (port == 0) {
					Logger.Add("ProxyServerPort is empty or invalid", true, false);
					return false;
				}

				// An existing endpoint is reused and only its port changes here; a new one holds
				// IPAddress.Any until the lookup below succeeds.
				if (this.ProxyServerAddress == null) {
					this.ProxyServerAddress = new IPEndPoint(IPAddress.Any, port);
				} else {
					this.ProxyServerAddress.Port = port;
				}
				// The first address returned is used; a failed lookup or an empty list throws into
				// the catch, and the new port stays stored.
				IPHostEntry hostEntry = Dns.GetHostEntry(name);
				this.ProxyServerAddress.Address = hostEntry.AddressList[0];

			} catch (Exception e) {
				Logger.Add("Unable to resolve hostname " + name + ". ERROR: " + e.Message, true, false);
				return false;
			}

			return true;
		}
	}
}
