/*
 * Holds the account's settings and keys, persisting options as name/value strings in an Options
 * table through Query. Load reads the options, requires the key files in the account folder, loads
 * the keys and fills in defaults for the timing values. It writes those defaults back so later
 * loads find them. Typed getters convert the stored text with Convert.ChangeType and return the
 * type's default when an option is empty or absent. SetOption updates a row and falls back to an
 * insert.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace WELVAVIA.X
{
    public class Settings
    {
        public IPEndPoint ServerAddress;

        public IPEndPoint ProxyServerAddress;
        public bool ProxyServerEnabled;

        public ulong UserUniqueId;
        public string Email;
        public string UserName;
        public string DeviceName;
        public string CheckSumFilePath;
        public string ServerPublicKey;
        public string PrivateKey;
        public string PublicKey;
        public string DefaultKey;

        /// <summary>
        /// ServerConnection uses this as the timeout for cross-thread disconnects and, multiplied
        /// by 30, as the connect wait; it is 360000 when unset.
        /// </summary>
        public int MaxMethodWait;
        /// <summary>
        /// Interval for the keep-alive timer; 300000 when unset.
        /// </summary>
        public int KeepAliveTimer;

        public bool SaFEnabled;
        public bool PermanentDelete;
      
        public bool DisableStunt;
    
        public Settings() 
        {
            ServerAddress = new IPEndPoint(IPAddress.Loopback, 446);
        }

        /// <summary>
        /// Returns Success, or InvalidParameterError with errorMessage naming the first missing key
        /// file. serverPubKey.pem and defaultKey.pem are always required; privateKey.pem and
        /// publicKey.pem only once UserUniqueId is non-zero. Options are read before the file
        /// checks, so those fields are filled even when the load fails.
        /// </summary>
        public P2PError Load(string accountFolder, ref string errorMessage)
        {
            UserUniqueId = GetOptionUInt64("UserUniqueId");
            Email = GetOption("Email");
            UserName = GetOption("UserName");
            DeviceName = GetOption("DeviceName");
            SaFEnabled = (GetOptionInt("EnableStoreAndForward") == 1);
            ProxyServerEnabled = (GetOptionInt("ProxyServerEnabled") == 1);

            if (!System.IO.File.Exists(Path.Combine(accountFolder,"serverPubKey.pem")))
            {
                errorMessage = "Missing " + Path.Combine(accountFolder, "serverPubKey.pem");
                return P2PError.InvalidParameterError;
            }
            if (UserUniqueId != 0 && !System.IO.File.Exists(Path.Combine(accountFolder, "privateKey.pem")))
            {
                errorMessage = "Missing " + Path.Combine(accountFolder, "privateKey.pem");
                return P2PError.InvalidParameterError;
            }
            if (UserUniqueId != 0 && !System.IO.File.Exists(Path.Combine(accountFolder, "publicKey.pem")))
            {
                errorMessage = "Missing " + Path.Combine(accountFolder, "publicKey.pem");
                return P2PError.InvalidParameterError;
            }
            if (!System.IO.File.Exists(Path.Combine(accountFolder, "defaultKey.pem")))
            {
                errorMessage = "Missing " + Path.Combine(accountFolder, "defaultKey.pem");
                return P2PError.InvalidParameterError;
            }

            // The keys are read only after every required file has been found.
            ServerPublicKey = Encryptor.GetPublicKey(Path.Combine(accountFolder, "serverPubKey.pem"));
            PrivateKey = Encryptor.GetPrivateKey(Path.Combine(accountFolder, "privateKey.pem"), "PLACEHOLDER_KEY_PASSWORD");
            PublicKey = Encryptor.GetPublicKey(Path.Combine(accountFolder, "publicKey.pem"));
            DefaultKey = Encryptor.GetPrivateKey(Path.Combine(accountFolder, "defaultKey.pem"), "PLACEHOLDER_KEY_PASSWORD");

            MaxMethodWait = GetOptionInt("MaxMethodWait");
            KeepAliveTimer = GetOptionInt("KeepAliveTimer");
            // 0 means unset, because an absent option converts to 0. The default is stored so the
            // next load reads it.
            if (MaxMethodWait == 0)
            {
                MaxMethodWait = 360 * 1000;
                SetOption("MaxMethodWait", 360 * 1000);
            }
            if (KeepAliveTimer == 0)
            {
                KeepAliveTimer = 300 * 1000;
                SetOption("KeepAliveTimer", 300 * 1000);
            }
            PermanentDelete = (GetOptionInt("PermanentDelete") == 1);
            DisableStunt = false;

            return P2PError.Success;
        }

        public bool SetOption<T>(string name, T value)
        {
            return SetOption(name, value.ToString());
        }

        public bool SetOption(string name, ulong value)
        {
            return SetOption(name, value.ToString());
        }

        /// <summary>
        /// Works as an upsert: the update runs first, and an insert follows when it fails or
        /// changes no row. Text goes into single-quoted literals with quotes doubled, so it's
        /// becomes 'it''s'.
        /// </summary>
        public bool SetOption(string name, string value)
        {
            Query query = new Query();
            bool ret = query.Execute("Update Options Set Value = '" + EscapeSql(value) + "' Where Name = '" + EscapeSql(name) + "'");
            if (!ret || query.RowsAffected == 0) //Update failed, values does not exist value
            {
                //Insert
                return query.Execute("Insert Into Options (Name, Value) Values ('" + EscapeSql(name) + "', '" + EscapeSql(value) + "')");
            }
            return ret;
        }

        public string GetOption(string name)
        {
            Query query = new Query();
            // A missing row gives null, which becomes an empty string, so an absent option and an
            // empty one look the same.
            string result = query.ExecuteScalar<string>("Select Value From Options Where Name = '" + EscapeSql(name) + "'");
            return (result != null) ? result : string.Empty;
        }

        /// <summary>
        /// Empty text gives default(T), for example 0 for Int32; text that does not convert makes
        /// Convert.ChangeType throw.
        /// </summary>
        public T GetOption<T>(string name)
        {
            string result = GetOption(name);
            if (string.IsNullOrEmpty(result))
            {
                return default(T);
            }
            return (T)Convert.ChangeType(result, typeof(T));
        }
        
        public Int32 GetOptionInt(string name)
        {
            return GetOption<Int32>(name);
        }

        /// <summary>
        /// Behaves the same as GetOptionUInt64.
        /// </summary>
        public UInt64 GetOptionULong(string name)
        {
            return GetOption<UInt64>(name);
        }

        public UInt64 GetOptionUInt64(string name)
        {
            return GetOption<UInt64>(name);
        }

        /// <summary>
        /// Reads the proxy host and port from the options and resolves the host, taking the first
        /// address DNS returns. Returns false, with a log entry, when the host option is empty or
        /// any exception occurs.
        /// </summary>
        public bool CreateProxyServerAddress()
        {
            string address = GetOption("ProxyServerAddress");
            if (String.IsNullOrEmpty(address))
            {
                Logger.Add("ProxyServerAddress is empty", true);
                return false;
            }

            try
            {
                ProxyServerAddress.Port = GetOptionInt("ProxyServerPort");
                IPHostEntry host = Dns.GetHostEntry(address);
                ProxyServerAddress.Address = host.AddressList[0];
            }
            catch (System.Exception e)
            {
                Logger.Add("Unable to resolve hostname " + address + ". ERROR: " + e.Message, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Doubles each single quote so the text fits inside a SQL string literal. Null comes back
        /// as null, which string concatenation in the callers turns into an empty literal.
        /// </summary>
        private static string EscapeSql(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }
    }
}
