// Stand-in for UniCryptD (see Exports.cs): key carriers. Each subfolder of the crypt.ini
// [Tokens] Dir is one carrier (its name the serial number); its keys are the key files
// "<key identifier>.key" in it, the identifier being the certificate's subject key identifier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LibEdi;

namespace UniCryptD
{
	public static partial class Exports
	{
		const string cProvider = "FileToken";
		static readonly Dictionary<int, string> _Connected = new Dictionary<int, string>();
		static int _NextTag = 1;

		static string[] TokenDirs()
		{
			return _TokensDir != null && Directory.Exists(_TokensDir) ? Directory.GetDirectories(_TokensDir).OrderBy(d => d, StringComparer.Ordinal).ToArray() : new string[0];
		}

		static UADonglesTokenInfo TokenInfo(int slot, string dir)
		{
			var name = Path.GetFileName(dir);
			return new UADonglesTokenInfo
			{
				ProviderName = cProvider, SlotId = slot, SlotDescription = name, SlotManufacturerID = cProvider,
				SlotFlags = UADonglesSlotFlags.UADonglesSlotFlags_TokenPresent, TokenLabel = name,
				TokenManufacturerID = cProvider, TokenModel = cProvider, TokenSerialNumber = name, TokenFlags = 0
			};
		}

		public static int UCLDongles_Init(out int errProviderNum)
		{
			errProviderNum = 0;
			return OK;
		}

		public static int UCLDongles_Term()
		{
			lock (_Connected)
				_Connected.Clear();
			return OK;
		}

		public static int UCLDongles_EnumTokens(UADonglesTokenInfo[] tokens, ref int tokensCount)
		{
			var dirs = TokenDirs();
			if (tokens != null)
				for (var i = 0; i < dirs.Length && i < tokens.Length; i++)
					tokens[i] = TokenInfo(i, dirs[i]);
			tokensCount = tokens == null ? dirs.Length : Math.Min(dirs.Length, tokens.Length);
			return OK;
		}

		static string TokenDir(string providerName, int slotId)
		{
			var dirs = TokenDirs();
			return providerName == cProvider && slotId >= 0 && slotId < dirs.Length ? dirs[slotId] : null;
		}

		public static int UCLDongles_GetTokenInfo(string providerName, int slotId, ref UADonglesTokenInfo tokenInfo)
		{
			var dir = TokenDir(providerName, slotId);
			if (dir == null)
				return Fail((int)TErrorCode.UCLDONGLES_ERROR_TOKEN_NOT_PRESENT, "No such key carrier");
			tokenInfo = TokenInfo(slotId, dir);
			return OK;
		}

		public static int UCLDongles_ConnectKey(string providerName, int slotId, string password, out int keyTag)
		{
			keyTag = 0;
			var dir = TokenDir(providerName, slotId);
			if (dir == null)
				return Fail((int)TErrorCode.UCLDONGLES_ERROR_TOKEN_NOT_PRESENT, "No such key carrier");
			lock (_Connected)
			{
				keyTag = _NextTag++;
				_Connected[keyTag] = dir;
			}
			return OK;
		}

		public static int UCLDongles_DisconnectKey(int keyTag)
		{
			lock (_Connected)
				return _Connected.Remove(keyTag) ? OK : Fail(E_PARAM, "Key carrier not connected");
		}

		static string Connected(int keyTag)
		{
			lock (_Connected)
				return _Connected.TryGetValue(keyTag, out var dir) ? dir : null;
		}

		/// <summary>
		/// The key file with that identifier on the carrier connected as keyTag; keyTag 0 (a named
		/// key) is looked up on every carrier, connected or not.
		/// </summary>
		static int TokenKey(int keyTag, string keyId, out byte[] key)
		{
			key = null;
			var dir = keyTag == 0 ? TokenDirs().FirstOrDefault(d => File.Exists(Path.Combine(d, keyId + ".key"))) : Connected(keyTag);
			if (dir == null)
				return Fail(E_NO_DATA, "No key file, and no key carrier connected or holding the key");
			var file = Path.Combine(dir, keyId + ".key");
			if (!File.Exists(file))
				return Fail((int)CryptErrors.CRYPT_E_TOKEN, "No such key on the carrier");
			key = File.ReadAllBytes(file);
			return OK;
		}

		public static int UCLDongles_EnumTokenKeys(int keyTag, UADonglesKeyInfo[] keys, ref int keysCount)
		{
			var dir = Connected(keyTag);
			if (dir == null)
				return Fail(E_PARAM, "Key carrier not connected");
			var files = Directory.GetFiles(dir, "*.key").OrderBy(f => f, StringComparer.Ordinal).ToArray();
			if (keys != null)
			{
				for (var i = 0; i < files.Length && i < keys.Length; i++)
				{
					var id = Path.GetFileNameWithoutExtension(files[i]);
					var label = Path.ChangeExtension(files[i], ".label");
					keys[i] = new UADonglesKeyInfo { keyId = id, keyIndex = i.ToString(), keyLabel = File.Exists(label) ? File.ReadAllText(label) : string.Empty };
				}
			}
			keysCount = keys == null ? files.Length : Math.Min(files.Length, keys.Length);
			return OK;
		}

		public static int UCLDongles_FindNamedKey(int keyTag, string keyId, IntPtr keyInfo, int keyInfoSize)
		{
			var res = TokenKey(keyTag, keyId, out var key);
			if (res == OK && keyInfo != IntPtr.Zero)
			{
				var id = Encoding.ASCII.GetBytes(keyId + "\0");
				Marshal.Copy(id, 0, keyInfo, Math.Min(id.Length, keyInfoSize));
			}
			return res;
		}

		public static int UCLDongles_GetKeyLabel(int keyTag, string keyId, StringBuilder label, int labelSize)
		{
			var res = TokenKey(keyTag, keyId, out _);
			if (res != OK)
				return res;
			var file = Path.Combine(Connected(keyTag), keyId + ".label");
			label.Clear();
			if (File.Exists(file))
				label.Append(File.ReadAllText(file));
			return OK;
		}

		public static int UCLDongles_SetKeyLabel(int keyTag, string keyId, string label)
		{
			var res = TokenKey(keyTag, keyId, out _);
			if (res == OK)
				File.WriteAllText(Path.Combine(Connected(keyTag), keyId + ".label"), label ?? string.Empty);
			return res;
		}

		public static int UCLDongles_DeleteKey(int keyTag, string keyId)
		{
			var res = TokenKey(keyTag, keyId, out _);
			if (res == OK)
				File.Delete(Path.Combine(Connected(keyTag), keyId + ".key"));
			return res;
		}
	}
}
