/*
 * Fetches the news list from the configured news service, choosing the prgtype query value by
 * program type and passing the optional start time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using LibEdi;
using Edi.Models.Xchg;

namespace Edi.Models
{
	public class News
	{
		public static NewsGetResp Get(MeCallCtx mc, NewsGetReq req)
		{
			var res = new NewsGetResp();
			string json;

			using (var sc = new ServiceWebClient())
			{
				var url = Cfg.ExternalApi.EvrirenNews;
				json = null;

				if (mc.PrgType == MePrgType.LannoTec)
				{
					url += "?prgtype=lannotec";
				}
                else
                {
                    url += "?prgtype=apiptah";
                }

				if (!string.IsNullOrEmpty(req.FromTime))
				{
					// A FromTime not in dd.MM.yyyy HH:mm:ss form makes ParseExact throw outside
					// the try blocks, so the caller receives the exception.
					var fromDate = DateTime.ParseExact(req.FromTime, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
					url += "&time=" + fromDate.ToString("dd\\.MM\\.yyyy HH\\:mm\\:ss");
				}
				else
				{
					url += "&time=";
				}

                try
				{
					WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, url, () =>
					{
						json = sc.DownloadString(url);
					});
				}
				catch (Exception e)
				{
					// A failed download returns at once with the news-load error code and message.
					EdiLogger.LogException("News.Get", e);
					res.Code = Errors.ENewsLoad;
					res.Message = Msg.ENewsLoad;
					return res;
				}

				// Unparsable JSON is only logged: res is returned without Items and without an
				// error code.
				try
				{
					if (!string.IsNullOrEmpty(json))
					{
                        res.Items = JsonConvert.DeserializeObject<List<NewsItem>>(json);
					}
				}
				catch (Exception e)
				{
					EdiLogger.LogException("News.Get", e);
				}
			}

			return res;
		}
	}
}
