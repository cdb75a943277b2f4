/*
 * Runs a background thread that keeps the local root certificate folder matched to the server's
 * set. Each pass hashes every file in the folder with SHA-1 and sends the names and hex checksums
 * to GetRootCerts. It then downloads each file name the server returns and writes it into the
 * folder, then reloads the root certificate cache. Start and Stop drive the loop through the _Stop
 * flag, and Stop waits for the thread to end.
 */
using LibEdi.Service.Models.Xchg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace TelleTor
{
    class FdCrtRootServer
    {
        /// <summary>
        /// Sleep slice in milliseconds; 1000 slices make about 600 seconds between passes, while
        /// Stop is noticed within one slice.
        /// </summary>
        const int _Intreval = 600;

        /// <summary>
        /// Set by Stop and polled by the worker at the top of each pass and between sleep slices.
        /// </summary>
        bool _Stop;
        Thread _Thread;

        public void Start()
        {
            _Stop = false;
            _Thread = new Thread(ThProc);
            _Thread.Start();
        }

        public void Stop()
        {
            _Stop = true;
            // Join blocks until the current pass or sleep slice finishes.
            if (_Thread != null)
                _Thread.Join();
            _Thread = null;
        }



        void ThProc()
        {
            while (!_Stop)
            {
                try
                {
                    // A new client folder has no root folder yet; it is made as the service makes its own.
                    Directory.CreateDirectory(LibEdi.Cfg.CrtRoot);
                    var files = Directory.GetFiles(LibEdi.Cfg.CrtRoot);
                    var req = new List<GetRootCertsReqItem>();
                    if (files != null)
                    {
                        var sh = SHA1.Create();
                        foreach (var f in files)
                        {
                            // The checksum is the SHA-1 of the file bytes as uppercase hex with
                            // dashes removed; for example, bytes 0A 1F become "0A1F".
                            req.Add(new GetRootCertsReqItem
                            {
                                FileName = Path.GetFileName(f),
                                CheckSum = BitConverter.ToString(sh.ComputeHash(
                                File.ReadAllBytes(f)
                                )).Replace("-", string.Empty)
                            }
                            );
                        }
                    }
                    var re = FdMainApi.GetRootCerts(null, new GetRootCertsReq { Items = req});

                    if (re.Code != Edi.Models.Errors.Success)
                    {
                        LibEdi.EdiLogger.LogError("RootCerts", re.Message);
                    }
                    else if (re.Files != null)
                    {
                        // One request object is reused; only FileName changes from file to file.
                        var rc = new GetRootCertReq();
                        foreach (var fi in re.Files)
                        {
                            // Server names are used as paths under CrtRoot, so empty names, names
                            // with invalid file-name characters such as separators, and "." or
                            // ".." are skipped.
                            if (!IsPlainFileName(fi))
                            {
                                LibEdi.EdiLogger.LogError("RootCert", "Invalid file name: " + fi);
                                continue;
                            }

                            rc.FileName = fi;
                            var gc = FdMainApi.GetRootCert(null,rc);

                            if (gc.Code != Edi.Models.Errors.Success)
                            {
                                LibEdi.EdiLogger.LogError("RootCert", gc.Message);
                                continue;
                            }

                            // Writes over any existing file of the same name.
                            File.WriteAllBytes(Path.Combine(LibEdi.Cfg.CrtRoot,fi), gc.Body);
                        }
                    }

                }
                catch (Exception ex)
                {
                    LibEdi.EdiLogger.LogException("LicServer", ex);
                }
                // Reload runs after every pass, including one that threw.
                LibEdi.Service.Models.CertsRootCache.Reload();
                // The non-short-circuit & still evaluates both sides, and the wait ends at the
                // first slice after _Stop is set.
                for (int i = 0; i < 1000 & !_Stop; i++)
                    Thread.Sleep(_Intreval);
            }
        }

        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "."
                && name != "..";
        }
    }
}
