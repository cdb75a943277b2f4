/*
 * Keeps template bodies, keyed by a string, as pairs of temporary files that are deleted when
 * their streams close. Set peels the incoming block down to plain bytes outside the lock. It
 * writes those bytes to one file and a base64 text of their LZMA-packed base64 form to the other,
 * then stores or replaces the entry under the lock. The getters take the entry under the lock and
 * read each file through a fresh handle opened by name, so the positions of the held streams are
 * never moved. Close disposes every entry, which deletes its files.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Edi
{
	class TmplDataCache
	{
		private Dictionary<string, CacheItem> _Cache;

		private class CacheItem : IDisposable
		{
			public FileStream UnpackedData;
			public FileStream PackedData;

			public void Dispose ()
			{
				if (UnpackedData != null) {
					UnpackedData.Dispose ();
					UnpackedData = null;
				}
				if (PackedData != null) {
					PackedData.Dispose ();
					PackedData = null;
				}
			}

			public static CacheItem CreateFromData (byte [] data)
			{
				const string logref = "CacheItem.CreateFromData";

				// Strips layers until the data is plain and not base64 text: packed buffers are
				// LZMA-unpacked, any other non-plain type goes through Crypto.ParseBlock, and
				// plain data that reads as base64 is decoded and checked again.
				while (true) {
					var bufType = UniCryptWrapper.Buffer_GetType (data);
					if (bufType == VALRERELBuffType.BUF_PACKED)
						data = Packed.UnpackRawLZMA (data);
					else if (bufType != VALRERELBuffType.BUF_PURE_DATA) {
						var wsResp = Crypto.ParseBlock (data, null, false);
						if (wsResp.Code != Models.Errors.EDI_ERR_SUCCESS) {
							EdiLogger.LogError (logref, wsResp.Message);
							return null;
						}
						data = wsResp.Text;
					} else {
						string s = null;
						try {
							s = System.Text.Encoding.ASCII.GetString (data);
						}
						catch {
							break;
						}
						if (!Packed.IsBase64 (s))
							break;

						try {
							data = Convert.FromBase64String (s);
						}
						catch {
							break;
						}
					}
				}
				// Null or empty content after unwrapping gives no entry, and Set then stores
				// nothing.
				if (data == null || data.Length == 0)
					return null;

				var retValue = new CacheItem ();

				retValue.CreateFiles (data);

				// Заполняем файл дешифрованного значения
				retValue.UnpackedData.Write (data, 0, data.Length);
				retValue.UnpackedData.Flush ();

				// Заполняем упакованный файл
				data = Encoding.ASCII.GetBytes (Convert.ToBase64String (data));
				data = Packed.PackToRawLZMA (data);
				data = Encoding.ASCII.GetBytes (Convert.ToBase64String (data));
				retValue.PackedData.Write (data, 0, data.Length);
				retValue.PackedData.Flush ();

				return retValue;
			}

			private void CreateFiles (byte [] data)
			{
				var path = Cfg.Server.CachesDir;
				if (!Directory.Exists (path))
					Directory.CreateDirectory (path);

				UnpackedData = CreateTempStream (path);
				PackedData = CreateTempStream (path);
			}

			private FileStream CreateTempStream (string path)
			{
				string filename;
				while (true) {
					// A 32-digit GUID name; CreateNew still fails rather than overwrite if a file
					// of that name appears in between.
					filename = Path.Combine (path, Guid.NewGuid ().ToString ("N") + ".rtftmpl");
					if (!File.Exists (filename))
						break;
				}
				// DeleteOnClose removes the file when the stream is disposed, and FileShare.Read
				// lets the getters open their own read handles.
				return new FileStream (filename, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
			}
		}

		public TmplDataCache ()
		{
			_Cache = new Dictionary<string, CacheItem> ();
		}

		public void Close ()
		{
			foreach (var item in _Cache) {
				try {
					// Errors are swallowed so one failing entry does not stop the rest from being
					// disposed.
					item.Value.Dispose ();
				}
				catch { }
			}
			_Cache.Clear ();
		}

		public bool ContainsKey (string key)
		{
			bool res;
			lock (_Cache) {
				res = _Cache.ContainsKey (key);
			}
			return res;
		}

		/// <summary>
		/// Set runs CreateFromData outside the lock; a null result is not stored.
		/// </summary>
		public void Set (string key, byte [] data)
		{
			CacheItem ci = CacheItem.CreateFromData (data);
			if (ci == null)
				return;

			lock (_Cache) {
				if (_Cache.ContainsKey (key)) {
					// The replaced entry is disposed, so its files are deleted.
					_Cache [ key ].Dispose ();
					_Cache [ key ] = ci;
				}
				else
					_Cache.Add (key, ci);
			}
		}

		public string GetPacked (string key)
		{
			CacheItem ci;
			lock (_Cache) {
				if (!_Cache.TryGetValue (key, out ci))
					return null;
			}
			string res;
			// The share flags must admit the writing, delete-on-close handle that the entry still
			// holds, or the open would fail.
			using (var t = new FileStream (ci.PackedData.Name, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete | FileShare.Inheritable))
			using (System.IO.TextReader tr = new System.IO.StreamReader (t, Encoding.ASCII)) {
				res = tr.ReadToEnd ();
			}
			return res;
		}

		public byte [] GetUnpacked (string key)
		{
			CacheItem ci;
			lock (_Cache) {
				if (!_Cache.TryGetValue (key, out ci))
					return null;
			}

			byte [] b;
			using (var f = new FileStream (ci.UnpackedData.Name, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete | FileShare.Inheritable)) {
				b = new byte [ f.Length ];
				f.Read (b, 0, b.Length);
			}
			return b;
		}

		// Метод для получения статистики кэша
		public void GetStats (out int count, out long totalBytes)
		{
			count = 0;
			totalBytes = 0;

			lock (_Cache) {
				count = _Cache.Count;

				// Sums the sizes of both files of each entry; files that are gone or unreadable
				// are skipped.
				foreach (var item in _Cache) {
					try {
						var ci = item.Value;
						if (ci?.PackedData != null) {
							try {
								string fname = ci.PackedData.Name;
								if (File.Exists (fname)) {
									totalBytes += new FileInfo (fname).Length;
								}
							}
							catch { }
						}
						if (ci?.UnpackedData != null) {
							try {
								string fname = ci.UnpackedData.Name;
								if (File.Exists (fname)) {
									totalBytes += new FileInfo (fname).Length;
								}
							}
							catch { }
						}
					}
					catch {
						// Пропускаем ошибки доступа к файлам
					}
				}
			}
		}
	}
}
