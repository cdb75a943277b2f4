/*
 * Keeps two license sets in memory and answers whether a given EDRPOU and department may be
 * processed. A background thread fetches every license from the main service about every ten
 * minutes. It fills one fresh FdLicImpl from LicensesApi and another from LicensesFly, then swaps
 * each into its field. LicAPI and Lic1C return whichever instance is current at the time.
 */
using LibEdi;
using LibEdi.Service.Models.Xchg;
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelleTor
{
	class FdLicServer
    {
		/// <summary>
		/// Sleep slice in milliseconds; 1000 slices of 600 ms make 600,000 ms, ten minutes, between
		/// fetches.
		/// </summary>
		const int _Intreval = 600;

		bool _Stop = false;
		Thread _Thread = null;

		/// <summary>
		/// Both sets start empty, so CanProc returns false for every firm until the first fetch
		/// succeeds.
		/// </summary>
		IMeLic _MeLicImplAPI = new FdLicImpl(false);
		IMeLic _MeLicImpl1C = new FdLicImpl(true);

		public IMeLic LicAPI
		{
			get
			{
				return _MeLicImplAPI;
			}
		}

		public IMeLic Lic1C
		{
			get
			{
				return _MeLicImpl1C;
			}
		}

		public void Start()
		{
			_Stop = false;
			_Thread = new Thread(ThProc);
			_Thread.Start();
		}

		public void Stop()
		{
			_Stop = true;
			if (_Thread != null)
			{
				_Thread.Join();
			}
			_Thread = null;
		}

		void ThProc()
		{
			while (!_Stop)
			{
				try
				{
					SvcAllLicensesResp resp = FdMainApi.GetAllLicenses(null);

					// Each list is filled in a new instance that is assigned only once complete,
					// so a caller holding a reference never sees a half-built set; if the fetch
					// throws, the previous sets stay.
					FdLicImpl licAPI = new FdLicImpl(false);
					if (resp.LicensesApi != null)
					{
						foreach (SvcLicenseItem item in resp.LicensesApi)
						{
							licAPI.AddLicense(item);
						}
					}
					_MeLicImplAPI = licAPI;

					FdLicImpl lic1C = new FdLicImpl(true);
					if (resp.LicensesFly != null)
					{
						foreach (SvcLicenseItem item in resp.LicensesFly)
						{
							lic1C.AddLicense(item);
						}
					}
					_MeLicImpl1C = lic1C;
				}
				catch (Exception ex)
				{
					EdiLogger.LogException("LicServer", ex);
				}

				// Sleeping in short slices lets Stop end the wait within about 600 ms instead of
				// ten minutes.
				for (int i = 0; i < 1000 && !_Stop; i++)
				{
					Thread.Sleep(_Intreval);
				}
			}
		}
	}

	class FdLicImpl : IMeLic
    {
		List<SvcLicenseItem> _Firms;
		bool _Is1CLics;

		public FdLicImpl(bool is1C)
		{
			_Firms = new List<SvcLicenseItem>();
			_Is1CLics = is1C;
		}

		public bool AddLicense(SvcLicenseItem li)
		{
			// Linear search on EDRPOU plus department; for a duplicate key, the item with the
			// later DateEnd is kept.
			int ind = _Firms.FindIndex(x => 
				CompareItems(li, x) == 0);

			if (ind >= 0)
			{
				if (_Firms[ind].DateEnd < li.DateEnd)
				{
					_Firms[ind] = li;
				}
			}
			else
			{
				_Firms.Add(li);
				// Re-sorting after each append keeps GetLicenses ordered by CompareItems.
				_Firms.Sort(CompareItems);
			}
			return true;
		}

		public bool CanProc(string edrpou, string dept)
        {
            try
            {
                SvcLicenseItem li = new SvcLicenseItem() { EDRPOU = edrpou, Dept = dept };
                int ind = _Firms.FindIndex(x =>
                    CompareItems(li, x) == 0);

                if (ind < 0)
                {
                    EdiLogger.Write(EdiLogLevel.Error, "Ліцензія підприємства відсутня '{0}' '{1}'", edrpou, dept);
                    return false;
                }

                li = _Firms[ind];
                // Only dates are compared, so a license whose DateEnd falls today at any hour
                // still passes.
                if (li.DateEnd.Date < DateTime.Today)
                {
                    EdiLogger.Write(EdiLogLevel.Error, "Термін дії ліцензії підприємства завершився '{0}' '{1}' {2}", edrpou, dept, li.DateEnd.Date);
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception here, for example from comparing a null EDRPOU, counts as no
                // license.
                return false;
            }
        }

		public void GetAllLicenses(List<SvcLicenseItem> apiLic, List<SvcLicenseItem> c1Lic)
		{
		}

		public List<SvcLicenseItem> GetLicenses()
		{
			return _Firms; ;
		}

		public SvcLicenseItem ParseLicense(string key)
		{
			// Any reply code other than Errors.None yields null.
			Edi.Models.Xchg.SvcParseLicResp resp = FdMainApi.ParceLicense(null, new Edi.Models.Xchg.SvcParseLicReq() 
				{ Key = key });

			if (resp.Code == Edi.Models.Errors.None)
			{
				return resp.License;
			}
			else
			{
				return null;
			}

		}

		public void SaveLicense(string key)
		{
		}

		int CompareItems(SvcLicenseItem x, SvcLicenseItem y)
		{
			// Orders by EDRPOU, then department; String.Compare puts a null department before any
			// non-null one, and two nulls compare equal.
			int rslt = x.EDRPOU.CompareTo(y.EDRPOU);
			if (rslt == 0)
			{
				rslt = (x.Dept == null && y.Dept == null) ? 0 : String.Compare(x.Dept, y.Dept);
			}
			return rslt;
		}

	}
}
