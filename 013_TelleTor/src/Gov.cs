using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using System.Security.Cryptography.X509Certificates;

namespace TelleTor
{
	/// <summary>
	/// Facade that binds each GovImpl operation to its service implementation.
	/// </summary>
	static class Gov
	{
		#region Пчта

		/// <summary>
		/// Отправить файл ДФС
		/// </summary>
		public static GovSendResp Send(MeCallCtx mc, GovSendReq req, IMeLic meLic)
		{
			// A fresh GovDfsSvc is created for each call, so no service state is kept between
			// calls.
			return GovImpl.Send(mc, req, meLic, new GovDfsSvc());
		}

		/// <summary>
		/// Получить файлы ДФС
		/// </summary>
		public static GovRcvResp Receive(MeCallCtx mc, GovRcvReq req, IMeLic meLic)
		{
			return GovImpl.Receive(mc, req, meLic, new GovDfsSvc());
		}

		/// <summary>
		/// Удалить файлы ДФС
		/// </summary>
		public static GovDelResp Delete(MeCallCtx mc, GovDelReq req)
		{
			// Delete operations take no IMeLic, so GovImpl gets no licence set for them.
			return GovImpl.Delete(mc, req, new GovDfsSvc());
		}

		#endregion

		#region ДФС Реестры

		/// <summary>
		/// Отправка реестров
		/// </summary>
		public static GovRKSendResp SendRK(MeCallCtx mc, GovRKSendReq req, IMeLic meLic)
		{
			// Register send and receive also get an SdoSvc alongside GovDfsRkSvc.
			return GovImpl.SendRK(mc, req, meLic, new GovDfsRkSvc(), new SdoSvc());
		}

		/// <summary>
		/// Получение реестров
		/// </summary>
		public static GovRKRcvResp ReceiveRK(MeCallCtx mc, GovRKRcvReq req, IMeLic meLic)
		{
			return GovImpl.ReceiveRK(mc, req, meLic, new GovDfsRkSvc(), new SdoSvc());
		}

		/// <summary>
		/// Очитска реестров
		/// </summary>
		public static GovRKDelResp DeleteRK(MeCallCtx mc, GovRKDelReq req)
		{
			return GovImpl.DeleteRK(mc, req, new GovDfsRkSvc());
		}

		/// <summary>
		/// Отправки PosAns
		/// </summary>
		public static GovRKSendAnsResp SendRKAns(MeCallCtx mc, GovRKSendAnsReq req, IMeLic meLic)
		{
			return GovImpl.SendRKAns(mc, req, meLic, new GovDfsRkSvc());
		}

		/// <summary>
		/// Отправки Kvt
		/// </summary>
		public static GovRKSendKvtResp SendRKKvt(MeCallCtx mc, GovRKSendKvtReq req, IMeLic meLic)
		{
			return GovImpl.SendRKKvt(mc, req, meLic, new GovDfsRkSvc());
		}

		#endregion
	}
}
