/*
 * Runs a background thread that keeps a folder of root certificate files in step with the main
 * service. On each pass it computes a SHA-1 checksum for every file in the folder and sends the
 * file names and checksums in one request. It then downloads each file named in the reply, one
 * request per file, and writes the files into the same folder. Start and Stop share the _Stop flag
 * with the thread. Stop blocks until the current pass ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using LibEdi;
using LibEdi.Service.Models.Xchg;

namespace TelleTor
{
    /// <summary>
    /// Сервер для получения корневых сертификатов
    /// </summary>
    internal class FdCrtRootServer
    {
        /// <summary>
        /// Pause in milliseconds between checks of _Stop while the thread waits between passes.
        /// </summary>
        private const int _Intreval = 600;

        private bool _Stop;
        private Thread _Thread;

        /// <summary>
        /// Запуск
        /// </summary>
        public void Start()
        {
            _Stop = false;
            _Thread = new Thread(ThProc);
            _Thread.Start();
        }

        /// <summary>
        /// Остановка
        /// </summary>
        public void Stop()
        {
            _Stop = true;
            if (_Thread != null)
            {
                // Waits for the running pass to finish, plus up to one 600 ms sleep.
                _Thread.Join();
            }
            _Thread = null;
        }

        private void ThProc()
        {
            while (!_Stop)
            {
                try
                {
                    // Throws if the folder does not exist. The catch below logs the error and the
                    // next pass tries again.
                    string[] files = Directory.GetFiles(Cfg.CrtRoot);
                    List<GetRootCertsReqItem> crts = new List<GetRootCertsReqItem>();
                    if (files != null)
                    {
                        SHA1 sha1 = SHA1.Create();
                        foreach (string file in files)
                        {
                            crts.Add(new GetRootCertsReqItem
                            {
                                FileName = Path.GetFileName(file),
                                CheckSum = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(file))).Replace("-", string.Empty)
                            });
                        }
                    }
                    GetRootCertsResp allResp = FdMainApi.GetRootCerts(null,
                        new GetRootCertsReq {Items = crts});
                    // A nonzero code skips every download for this pass.
                    if (allResp.Code != 0)
                    {
                        EdiLogger.LogError("RootCerts", allResp.Message);
                    }
                    else
                    {
                        if (allResp.Files != null)
                        {
                            // One request object is reused, with only FileName changed for each
                            // download.
                            GetRootCertReq req = new GetRootCertReq();
                            foreach (string file in allResp.Files)
                            {
                                req.FileName = file;
                                var resp = FdMainApi.GetRootCert(null, req);
                                if (resp.Code != 0)
                                {
                                    EdiLogger.LogError("RootCert", resp.Message);
                                }
                                else
                                {
                                    string target = Path.Combine(Cfg.CrtRoot, file);
                                    // Names that resolve outside the folder, such as "..\x.cer",
                                    // are logged and not written.
                                    if (!IsInsideFolder(Cfg.CrtRoot, target))
                                    {
                                        EdiLogger.LogError("RootCert", "Недопустимое имя файла: " + file);
                                        continue;
                                    }
                                    File.WriteAllBytes(target, resp.Body);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    EdiLogger.LogException("LicServer", e);
                }

                // 1000 sleeps of 600 ms give about 10 minutes between passes. _Stop is checked
                // after each sleep, so Stop is honored within about 600 ms.
                for (int i = 0; i < 1000 && !_Stop; i++)
                {
                    Thread.Sleep(_Intreval);
                }
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            // The trailing separator stops a folder such as "C:\crt" from matching
            // "C:\crt2\a.cer".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // Both paths are made absolute before the comparison, which ignores case.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
