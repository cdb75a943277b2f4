/*
 * Installs and updates the client from a server folder. Run chooses a path from the start
 * arguments. With none, ClearRun copies the server files into a local folder under local
 * application data, saves the configuration there and starts the local EDICLIENT.exe. CheckUpdates
 * downloads a differing version into a "Copy" subfolder, starts that copy with -copy:pid and kills
 * itself. The copy waits for that pid, copies itself one level up and restarts the installed
 * program with -wait:pid. CombineStartArgs adds -httpPath to every relaunch.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Threading;

using LannoTec;
using TelleTor;
using Edi.Models.Xchg;
using LibEdi.Models.Xchg;
using System.Security.Cryptography;

namespace LannoTec
{
  internal class FdUpdater
  {
    /// <summary>
    /// Each argument is matched by prefix, case-insensitively, and written as prefix, colon, value;
    /// the extra 1 in the Substring calls skips the colon.
    /// </summary>
    public const string COPY_ARG = "-copy";
    public const string WAIT_ARG = "-wait";
    public const string HTTPPATH_ARG = "-httpPath";

    /// <summary>
    /// Directory of the executing assembly; ClearRun may move it up one level.
    /// </summary>
    private string _RunPath;
    /// <summary>
    /// Install target: it starts equal to _RunPath and is reassigned by CreateLocalDirectory,
    /// UpdateFromCopy and CheckUpdates.
    /// </summary>
    private string _ProgramPath;

    public FdUpdater()
    {
      _RunPath = Path.GetDirectoryName(this.GetType().Assembly.Location);
      _ProgramPath = _RunPath;
    }

    /// <summary>
    /// Запустить дополнительные задачи
    /// </summary>
    public static bool Run(string[] args)
    {
      FdUpdater u = new FdUpdater();

      //-copy:pid
      string copyArg = args?.FirstOrDefault(a => a?.ToLower()?.StartsWith(COPY_ARG) == true);
      // When both arguments are given, the -copy branch wins.
      string waitArg = args?.FirstOrDefault(a => a?.ToLower()?.StartsWith(WAIT_ARG) == true);
      if(!string.IsNullOrEmpty(copyArg))
      {
        // For "-copy:1234" this takes Substring(6) and gets 1234; a missing or non-numeric value
        // makes int.Parse throw.
        int pid = int.Parse(copyArg.Substring(COPY_ARG.Length + 1));
        try
        {
          // GetProcessById throws when the pid has already exited; the empty catch treats that as
          // the process being gone.
          Process proc = Process.GetProcessById(pid);
          if (proc != null)
          {
            proc.WaitForExit();
            proc.Dispose();
          }
        }
        catch { }
        FdUpdater u2 = new FdUpdater();
        u2.UpdateFromCopy();
        return true;
      }
      else if (!string.IsNullOrEmpty(waitArg))
      {
        int pid = int.Parse(waitArg.Substring(WAIT_ARG.Length + 1));
        try
        {
          Process proc = Process.GetProcessById(pid);
          if (proc != null)
          {
            proc.WaitForExit();
            proc.Dispose();
          }
        }
        catch { }
        // Only waits for the previous process to end, then returns false.
        return false;
      }
      else
      {
        // Returns false at once when not started from a server folder.
        return u.ClearRun(args);
      }
    }

    /// <summary>
    /// Проверить обновления и запустить их установку через копию
    /// </summary>
    public static bool RunUpdates()
    {
      FdUpdater u = new FdUpdater();
      return u.CheckUpdates();
    }

    /// <summary>
    /// Any failure, such as no network or a bad response, is reported as no new version.
    /// </summary>
    public static bool HasNewVersion()
    {
      try
      {
        FdUpdater u = new FdUpdater();
        return u.HasNewVersionOnServer();
      }
      catch { }
      return false;
    }

    /// <summary>
    /// Перезапуск для установки обновлений
    /// </summary>
    public static void RestartForUpdate()
    {
      //запустить обновление и процесс для ожидания конца текущего процесса
      Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EDICLIENT.exe"), CombineStartArgs(WAIT_ARG + ":" + Process.GetCurrentProcess().Id.ToString()));
    }

    /// <summary>
    /// Runs inside &lt;install&gt;\Copy, so the parent of the assembly directory is the
    /// installation that gets overwritten.
    /// </summary>
    private void UpdateFromCopy()
    {
      //при запуске копии дирректория копии будет выше ее дирректории находящейся в папке EdiClient(Local AppData)
      _ProgramPath = Path.GetDirectoryName(Path.GetDirectoryName(this.GetType().Assembly.Location));
      //копирование
      CopyAll(_RunPath, _ProgramPath);
      //перезапуск
      Process.Start(Path.Combine(_ProgramPath, "EDICLIENT.exe"), CombineStartArgs(WAIT_ARG + ":" + Process.GetCurrentProcess().Id.ToString()));
      //завершить текущий процесс
      Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and never deletes destination files absent
    /// from the source.
    /// </summary>
    private void CopyAll(string srcDir, string dstDir)
    {
      if (!Directory.Exists(dstDir))
      {
        Directory.CreateDirectory(dstDir);
      }
      DirectoryInfo di = new DirectoryInfo(srcDir);
      foreach (FileSystemInfo fi in di.EnumerateFileSystemInfos())
      {
        if ((fi.Attributes & FileAttributes.Directory) != 0)
        {
          CopyAll(Path.Combine(srcDir, fi.Name), Path.Combine(dstDir, fi.Name));
        }
        else
        {
          File.Copy(Path.Combine(srcDir, fi.Name), Path.Combine(dstDir, fi.Name), true);
        }
      }
    }

    private bool ClearRun(string[] args)
    {
      // Only a start from a server folder, where edi.exe is present, installs locally.
      if (!IsRunFromServer())
      {
        return false;
      }

      // When started from the server's EDICLIENT subfolder, edi.exe lies in the parent. Moving
      // _RunPath up makes the config lookup and the local folder hash use the server root.
      if (!File.Exists(Path.Combine(_RunPath, "edi.exe")))
      {
        _RunPath = Path.GetDirectoryName(_RunPath);
      }

      //перенести данные из файла edi.exe.config в EDICLIENT.exe.config
      UpdaterServerConfigs srvCfg = UpdaterConfig.LoadServer(_RunPath);
      //создать локальную директорию для инсталяции
      CreateLocalDirectory();

      SHA1 crypto = SHA1.Create();
      Mutex mutex = null;
      try
      {
        bool createdNew;
        // The name is the hyphenated SHA1 hex of the upper-cased "<install>\EDICLIENT", so there
        // is one mutex per install folder, owned on creation.
        mutex = new Mutex(true, BitConverter.ToString(crypto.ComputeHash(Encoding.UTF8.GetBytes(Path.Combine(_ProgramPath, "EDICLIENT").ToUpper()))), out createdNew);
        // An existing mutex means another instance of this install folder holds it.
        if (!createdNew)
        {
          mutex.Dispose();
          mutex = null;
        }
      }
      catch
      {
        mutex = null;
      }
      if (mutex == null)
      {
        throw new Exception("Ви можете працювати одночасно тільки з одним екземпляром програми");
      }

      //скопировать актуальную версию
      bool bNewVersion = true;
      try
      {
        // If the check throws, bNewVersion stays true and a full download is done. A missing local
        // libediclient.dll yields an empty version, which also forces the download.
        bNewVersion = HasNewVersionOnServer(_ProgramPath);
      }
      catch { }
      if (bNewVersion)
      {
        DownloadFromServer(srvCfg.Url, _ProgramPath);
      }

      // MainService keeps any stored value and falls back to the URL built from edi.exe.config.
      // The config is saved both to its default location and into the install folder.
      FdCfg fdCfg = FdCfg.Get(_ProgramPath);
      if (string.IsNullOrEmpty(fdCfg.MainService))
      {
        fdCfg.MainService = srvCfg.Url;
      }
      fdCfg.Save();
      fdCfg.Save(_ProgramPath);

      mutex.Dispose();

      //запустить EDICLIENT.exe в локальной директории
      Process.Start(Path.Combine(_ProgramPath, "EDICLIENT.exe"), CombineStartArgs(null));
      
      return true;
    }

    /// <summary>
    /// True when edi.exe is in the run folder, or, when the run folder is named EDICLIENT (any
    /// case), in its parent.
    /// </summary>
    private bool IsRunFromServer()
    {
      if (string.Compare("EDICLIENT", Path.GetFileName(_RunPath), ignoreCase: true) != 0)
      {
        return File.Exists(Path.Combine(_RunPath, "edi.exe"));
      }
      else
      {
        return File.Exists(Path.Combine(Path.GetDirectoryName(_RunPath), "edi.exe"));
      }
    }

    /// <summary>
    /// Builds %LOCALAPPDATA%\EdiClient\&lt;hash&gt;, where the hash is the 40 hex digits of SHA1
    /// over the upper-cased run path. Each server folder maps to one stable folder, with case
    /// ignored.
    /// </summary>
    private void CreateLocalDirectory()
    {
      SHA1 crypto = SHA1.Create();
      _ProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      _ProgramPath = Path.Combine(_ProgramPath, "EdiClient");
      if (!Directory.Exists(_ProgramPath))
      {
        Directory.CreateDirectory(_ProgramPath);
      }
      string name = BitConverter.ToString(crypto.ComputeHash(Encoding.UTF8.GetBytes(_RunPath.ToUpper()))).Replace("-", string.Empty).ToUpper();
      _ProgramPath = Path.Combine(_ProgramPath, name);
      if (!Directory.Exists(_ProgramPath))
      {
        Directory.CreateDirectory(_ProgramPath);
      }
    }

    /// <summary>
    /// Fetches the file list with a GET, then downloads each file with its own POST of a
    /// GetClientFileReq.
    /// </summary>
    private void DownloadFromServer(string addr, string dstPath)
    {
      using (WebClient wc = new WebClient())
      {
        wc.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
        string respStr;
        respStr = wc.DownloadString(addr + "/svc/clientfiles");
        XmlSerializer ser = new XmlSerializer(typeof(GetClientFilesResp));
        GetClientFilesResp resp;
        using (StringReader sr = new StringReader(respStr))
        {
          resp = ser.Deserialize(sr) as GetClientFilesResp;
        }

        GetClientFileReq req = new GetClientFileReq();
        XmlSerializer ser2 = new XmlSerializer(typeof(GetClientFileReq));
        StringBuilder req2 = new StringBuilder();
        XmlSerializer ser3 = new XmlSerializer(typeof(GetClientFileResp));

        foreach (string f in resp.Files)
        {
          string absPath = Path.Combine(dstPath, f), absPathDir;
          absPathDir = Path.GetDirectoryName(absPath);

          //проверка на архитектуру
          if (Environment.Is64BitProcess)
          {
            if (f.ToLower().StartsWith("x86\\"))
            {
              continue;
            }
          }
          else
          {
            if (f.ToLower().StartsWith("x64\\"))
            {
              continue;
            }
          }

          // Entries whose full path resolves outside dstPath, such as "..\a.dll", are skipped.
          if (!IsInsideDirectory(dstPath, absPath))
          {
            continue;
          }


          // Entries directly in EDICLIENT\ are flattened, so "EDICLIENT\EDICLIENT.exe" becomes
          // dstPath\EDICLIENT.exe. All others keep their relative path, and their directory is
          // created; "EDICLIENT\a\b.dll" stays nested because its directory is "EDICLIENT\a".
          if (string.Compare("EDICLIENT", Path.GetDirectoryName(f), ignoreCase: true) != 0)
          {
            if (!Directory.Exists(absPathDir))
            {
              Directory.CreateDirectory(absPathDir);
            }
          }
          else
          {
            absPath = Path.Combine(dstPath, Path.GetFileName(f));
          }
          req.Name = f;
          req2.Clear();
          using (StringWriter sw = new StringWriter(req2))
          {
            ser2.Serialize(sw, req);
            wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
            respStr = wc.UploadString(addr + "/svc/clientfile", req2.ToString());
          }

          using (StringReader sr = new StringReader(respStr))
          {
            GetClientFileResp cfr = ser3.Deserialize(sr) as GetClientFileResp;
            // A null body writes nothing and leaves any existing file as it is.
            if (cfr.Body != null)
            {
              File.WriteAllBytes(absPath, cfr.Body);
            }
          }
        }
      }
    }
    /// <summary>
    /// Проверка наличия новой версии клиентского приложения
    /// </summary>
    private bool HasNewVersionOnServer(string localPath = null)
    {
      string verLocal = GetLocalVersion(localPath), verRemote = GetRemoteVersion();
      return verLocal != verRemote;
    }
    /// <summary>
    /// When versions match, it only refreshes the two config files and returns false.
    /// </summary>
    private bool CheckUpdates()
    {
      if (!HasNewVersionOnServer())
      {
        DownloadConfig();
        return false;
      }
      //собственная часть
      _ProgramPath = Path.GetDirectoryName(this.GetType().Assembly.Location);
      //подчистить копию
      string dstPath = Path.Combine(_ProgramPath, "Copy");
      // Clears the old Copy folder so leftovers are not copied back over the installation by
      // UpdateFromCopy.
      if (Directory.Exists(dstPath))
      {
        Directory.Delete(dstPath, true);
      }
      Directory.CreateDirectory(dstPath);
      //скопировать актуальную версию
      DownloadFromServer(FdCfg.Get().MainService, dstPath);
      //запустить сабмодуль и закрыть доп. приложения
      Process.Start(Path.Combine(dstPath, "EDICLIENT.exe"), CombineStartArgs(COPY_ARG + ":" + Process.GetCurrentProcess().Id.ToString()));
      //закрытие процесса
      Process.GetCurrentProcess().Kill();
      return true;
    }

    /// <summary>
    /// Requests edi.exe.config and EDICLIENT\EDICLIENT.exe.config and writes both flat into the
    /// base directory, overwriting them.
    /// </summary>
    private void DownloadConfig()
    {
      using (WebClient wc = new WebClient())
      {
        GetClientFileReq req = new GetClientFileReq();
        string name = "edi.exe.config";
        XmlSerializer ser1 = new XmlSerializer(typeof(GetClientFileReq));
        XmlSerializer ser2 = new XmlSerializer(typeof(GetClientFileResp));
        string absPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), absPathDir;
        absPathDir = Path.GetDirectoryName(absPath);
        if (!Directory.Exists(absPathDir))
        {
          Directory.CreateDirectory(absPathDir);
        }

        req.Name = name;
        StringBuilder reqStr = new StringBuilder();
        using (StringWriter sw = new StringWriter(reqStr))
        {
          ser1.Serialize(sw, req);
        }
        wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
        using (StringReader sr = new StringReader(wc.UploadString(FdCfg.Get().MainService + "/svc/clientfile", reqStr.ToString())))
        {
          GetClientFileResp cfr = ser2.Deserialize(sr) as GetClientFileResp;
          File.WriteAllBytes(absPath, cfr.Body);
        }

        name = "EDICLIENT.exe.config";
        absPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        req.Name = "EDICLIENT\\" + name;
        reqStr.Clear();
        using (StringWriter sw = new StringWriter(reqStr))
        {
          ser1.Serialize(sw, req);
        }
        wc.Headers[HttpRequestHeader.ContentType] = "application/xml; charset=utf-8";
        using (StringReader sr = new StringReader(wc.UploadString(FdCfg.Get().MainService + "/svc/clientfile", reqStr.ToString())))
        {
          GetClientFileResp cfr = ser2.Deserialize(sr) as GetClientFileResp;
          File.WriteAllBytes(absPath, cfr.Body);
        }
      }
    }

    /// <summary>
    /// Returns the four-part version of libediclient.dll in localPath, or in the base directory
    /// when null, and an empty string when the file is missing.
    /// </summary>
    private string GetLocalVersion(string localPath = null)
    {
      string locVerName = Path.Combine(localPath ?? AppDomain.CurrentDomain.BaseDirectory, "libediclient.dll");
      if (!File.Exists(locVerName))
      {
        return string.Empty;
      }
      return AssemblyName.GetAssemblyName(locVerName).Version.ToString(4);
    }

    private string GetRemoteVersion()
    {
      using (WebClient wc = new WebClient())
      {
        XmlSerializer ser = new XmlSerializer(typeof(SvcVerResp));

        wc.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
        using (StringReader sr = new StringReader(wc.DownloadString(FdCfg.Get().MainService + "/svc/flydocversion")))
        {
          return (ser.Deserialize(sr) as SvcVerResp).Version;
        }
      }
    }



    /// <summary>
    /// The trailing separator keeps "C:\A" from matching "C:\AB\x"; the comparison ignores case.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string path)
    {
      string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Given "-wait:1234" and LocalHttpPath "X", it returns "-wait:1234 -httpPath:X"; a null args
    /// gives "-httpPath:X". With no LocalHttpPath, args is returned unchanged, null included.
    /// </summary>
    private static string CombineStartArgs(string args)
    {
      if (!string.IsNullOrEmpty(TelleTor.FdCfg.LocalHttpPath))
      {
        args = (args ?? string.Empty) + (string.IsNullOrEmpty(args) ? string.Empty : " ") + HTTPPATH_ARG + ":" + TelleTor.FdCfg.LocalHttpPath;
      }
      return args;
    }
  }


}
