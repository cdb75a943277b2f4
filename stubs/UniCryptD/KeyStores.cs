// Stand-in for UniCryptD (see Exports.cs): key containers of the Java key store form (JKS), as
// the CAs hand them out: their certificates, and their private keys (protected by the JKS key
// protection: SHA-1 key stream over the password and a salt, with a check digest) turned into
// key files of this library under the same password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Security;

namespace UniCryptD
{
	public static partial class Exports
	{
		class JksEntry
		{
			public byte[] Key;
			public List<byte[]> Certs = new List<byte[]>();
		}

		static int ReadInt(BinaryReader r)
		{
			var b = r.ReadBytes(4);
			return b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
		}

		static byte[] ReadBlock(BinaryReader r, int len)
		{
			if (len < 0 || len > r.BaseStream.Length - r.BaseStream.Position)
				throw new InvalidDataException();
			return r.ReadBytes(len);
		}

		/// <summary>
		/// The entries of a JKS container; null when buf is not one.
		/// </summary>
		static List<JksEntry> ReadJks(byte[] buf, int len)
		{
			try
			{
				using (var r = new BinaryReader(new MemoryStream(Take(buf, len))))
				{
					if ((uint)ReadInt(r) != 0xFEEDFEED)
						return null;
					var version = ReadInt(r);
					var count = ReadInt(r);
					var res = new List<JksEntry>();
					for (var i = 0; i < count; i++)
					{
						var tag = ReadInt(r);
						ReadBlock(r, r.ReadByte() << 8 | r.ReadByte());
						r.ReadBytes(8);
						var e = new JksEntry();
						var certs = 1;
						if (tag == 1)
						{
							e.Key = ReadBlock(r, ReadInt(r));
							certs = ReadInt(r);
						}
						for (var j = 0; j < certs; j++)
						{
							if (version == 2)
								ReadBlock(r, r.ReadByte() << 8 | r.ReadByte());
							e.Certs.Add(ReadBlock(r, ReadInt(r)));
						}
						res.Add(e);
					}
					return res;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// A private key of a JKS entry, or null when the password does not open it.
		/// </summary>
		static byte[] JksKey(byte[] protectedKey, string password)
		{
			var data = EncryptedPrivateKeyInfo.GetInstance(Asn1Object.FromByteArray(protectedKey)).GetEncryptedData();
			var pwd = Encoding.BigEndianUnicode.GetBytes(password ?? string.Empty);
			var digest = data.Take(20).ToArray();
			var key = new byte[data.Length - 40];
			for (var i = 0; i < key.Length; i++)
			{
				if (i % 20 == 0)
					digest = DigestUtilities.CalculateDigest("SHA-1", pwd.Concat(digest).ToArray());
				key[i] = (byte)(data[20 + i] ^ digest[i % 20]);
			}
			return DigestUtilities.CalculateDigest("SHA-1", pwd.Concat(key).ToArray()).SequenceEqual(data.Skip(data.Length - 20)) ? key : null;
		}

		/// <summary>
		/// Three calls: the count, then each record's length, then the bytes into the caller's
		/// buffers.
		/// </summary>
		static int PutRecords(List<byte[]> items, UARecord[] recs, ref int count)
		{
			if (recs != null)
			{
				for (var i = 0; i < items.Count && i < recs.Length; i++)
				{
					if (recs[i].data != IntPtr.Zero && recs[i].datalen >= items[i].Length)
						Marshal.Copy(items[i], 0, recs[i].data, items[i].Length);
					recs[i].datalen = items[i].Length;
				}
			}
			count = recs == null ? items.Count : Math.Min(items.Count, recs.Length);
			return OK;
		}

		/// <summary>
		/// The certificates of a key container; with onlyUserCerts those that are no CA's.
		/// </summary>
		public static int QLCTX_GetCertsFromPBContainer(byte[] PBKey, int PBKeyLen, UARecord[] Certs, ref int CertsCnt, int bOnlyUserCerts)
		{
			var entries = ReadJks(PBKey, PBKeyLen);
			if (entries == null)
				return Fail(E_FORMAT, "Not a key container");
			var certs = entries.SelectMany(e => e.Certs).Distinct(new BytesEqual()).Where(c => bOnlyUserCerts == 0 || ReadCert(c, -1)?.GetBasicConstraints() < 0).ToList();
			return PutRecords(certs, Certs, ref CertsCnt);
		}

		/// <summary>
		/// The private keys of a key container as key files under the same password.
		/// </summary>
		public static int UCLCTX_GetKeysFromPBContainer(byte[] pbKey, int pbKeyLen, string password, UARecord[] certs, int certsCnt, UARecord[] keys, ref int keysCnt, IntPtr unproc, ref int unprocCnt)
		{
			var entries = ReadJks(pbKey, pbKeyLen);
			if (entries == null)
				return Fail(E_FORMAT, "Not a key container");
			var files = new List<byte[]>();
			foreach (var e in entries.Where(e => e.Key != null))
			{
				byte[] key;
				try
				{
					key = JksKey(e.Key, password);
				}
				catch (Exception)
				{
					return Fail(E_KEY, "Key cannot be read");
				}
				if (key == null)
					return Fail(E_PASSW, "Wrong password of the key container");
				files.Add(WriteKey(PrivateKeyFactory.CreateKey(key), password));
			}
			unprocCnt = 0;
			return PutRecords(files, keys, ref keysCnt);
		}

		class BytesEqual : IEqualityComparer<byte[]>
		{
			public bool Equals(byte[] a, byte[] b) => a.SequenceEqual(b);
			public int GetHashCode(byte[] a) => a.Length;
		}
	}
}
