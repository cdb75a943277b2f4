using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using LibEdi;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Edi.Models
{
	/// <summary>
	/// Looks up the stored certificates and keys of a taxpayer code and department; the response
	/// code is Errors.OK when data holds at least one entry.
	/// </summary>
	public delegate Xchg.ResponseBase GetStoredCertKeysDelegate(string edrpou, string dept, out Xchg.CertKeyListItemEx[] data);

	/// <summary>
	/// A property that ToLog leaves out (keys, passwords).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class MeLogIgnoreAttribute : Attribute
	{
	}

	/// <summary>
	/// Base of every request and response of the service: read from and written to the HTTP
	/// context as JSON (or XML), validated and logged.
	/// </summary>
	[Serializable]
	public abstract class ModelBase
	{
		public abstract bool Validate(out string errStr);

		/// <summary>
		/// Fills the certificate and key from the stored list where the request names only the
		/// taxpayer code; the base model has nothing to fill.
		/// </summary>
		public virtual void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
		{
		}

		public void ThowIfInvalid()
		{
			if (!Validate(out string errStr))
				throw new ArgumentException(errStr);
		}

		protected virtual bool DoValidateLicense(IMeLic meLic)
		{
			return true;
		}

		public void ValidateLicense(IMeLic meLic)
		{
			if (!DoValidateLicense(meLic))
				ThrowInvalidLic();
		}

		public static void ThrowInvalidLic()
		{
			throw new UnauthorizedAccessException(Msg.ELicInvalid);
		}

		public static T FromCtx<T>(HttpListenerContext ctx, bool asXml = false) where T : ModelBase
		{
			string body;
			var enc = ctx.Request.ContentEncoding ?? Encoding.UTF8;
			using (var rdr = new StreamReader(ctx.Request.InputStream, enc))
				body = rdr.ReadToEnd();
			T ret = null;
			if (!string.IsNullOrWhiteSpace(body))
			{
				if (asXml)
					using (var sr = new StringReader(body))
						ret = (T)new XmlSerializer(typeof(T)).Deserialize(sr);
				else
					ret = JsonConvert.DeserializeObject<T>(body);
			}
			return ret ?? Activator.CreateInstance<T>();
		}

		public void ToCtx(HttpListenerContext ctx, bool asXml = false)
		{
			byte[] data;
			if (asXml)
			{
				using (var ms = new MemoryStream())
				{
					new XmlSerializer(GetType()).Serialize(ms, this);
					data = ms.ToArray();
				}
				ctx.Response.ContentType = "application/xml; charset=utf-8";
			}
			else
			{
				data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
				ctx.Response.ContentType = "application/json; charset=utf-8";
			}
			ctx.Response.ContentLength64 = data.Length;
			ctx.Response.OutputStream.Write(data, 0, data.Length);
		}

		public void ToLog()
		{
			if (EdiLogger.LogLevel < EdiLogLevel.TRACE)
				return;
			var settings = new JsonSerializerSettings { ContractResolver = LogContractResolver.Instance };
			EdiLogger.LogTrace(GetType().Name, JsonConvert.SerializeObject(this, settings));
		}

		private class LogContractResolver : DefaultContractResolver
		{
			public static readonly LogContractResolver Instance = new LogContractResolver();

			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var prop = base.CreateProperty(member, memberSerialization);
				if (member.GetCustomAttribute<MeLogIgnoreAttribute>() != null)
					prop.Ignored = true;
				return prop;
			}
		}
	}
}
