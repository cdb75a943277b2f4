using System;
using System.IO;
using System.Runtime.InteropServices;
using LibEdi;
using MELVILIA.Config;
using MELVILIA.Document.Document;
using Edi.Models.Xchg;
using Edi.Models;
using MELVILIA.Document.Script.VB;
using MELVILIA.Report;
using MELVILIA.Document.Arianessa;
using MELVILIA.Document.Script;
using MELVILIA.Document;
using MELVILIA.Common;
using LibEdi.Service.Models;
using LibEdi.Service;

namespace TelleTor
{
  /// <summary>
  /// Process-wide host for the service. Initialize must run before Start, and Terminate after Stop,
  /// because the servers depend on the config, log and crypto set up in Initialize.
  /// </summary>
  public static class ServiceMain
  {
    private static FdLicServer _LicServer;
    private static FdCrtRootServer _CrtRootServer;
    private static FdHttpServer _HttpServer;

    /// <summary>
    /// Codes checked by ReportDraw.NaklFunctionCheck. The list is sorted in InitMelvilia before
    /// BinarySearch uses it, so new entries can go in any order but must be upper case.
    /// </summary>
    private static string[] NNCharCodes = new string[]
    {
      "J1201002",
      "J1201003",
      "J1201004",
      "J1201005",
      "J1201006",
      "J1201007",
      "J1201008",
      "J1201009",
      "J1201202",
      "J1201203",
      "J1201204",
      "J1201205",
      "J1201206",
      "J1201207",
      "J1201208",
      "J1201209",
      "F1201003",
      "F1201004",
      "F1201005",
      "F1201006",
      "F1201007",
      "F1201008",
      "F1201009",
      "F1201203",
      "F1201204",
      "F1201205",
      "F1201206",
      "F1201207",
      "F1201208",
      "F1201209"
    };

    /// <summary>
    /// Order matters. The resolver and DLL path must be in place before anything loads native or
    /// bitness-specific assemblies, config must load before the log reads Cfg.LogDir, and the log
    /// must run before MELVILIA and crypto write to it.
    /// </summary>
    public static void Initialize()
    {
      ZvitPathEnv.RemoveOldX32Dll();
      AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
      SetDllLoadPath();
      LoadConfig();
      StartLog();
      InitMelvilia();
      InitCrypt();
      GovMakeDoc.Init();
    }

    /// <summary>
    /// Only file names are used: "Foo, Version=..." becomes x64\Foo.dll or x86\Foo.dll, chosen by
    /// process bitness. Returning null lets normal resolution fail.
    /// </summary>
    private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      string[] parts = args.Name.Split(',');
      string path;
      string ext = Path.GetExtension(parts[0]);
      if (string.IsNullOrEmpty(ext) || ext.ToUpper() != ".DLL")
      {
        parts[0] += ".dll";
      }

      if (IntPtr.Size == 4)
      {
        // 32-разрядная версия
        path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86");
      }
      else
      {
        // 64-разрядная версия
        path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");
      }
      path = Path.Combine(path, parts[0]);
      if (File.Exists(path))
      {
        return System.Reflection.Assembly.LoadFrom(path);
      }
      return null;
    }

    /// <summary>
    /// The Path variable covers plain LoadLibrary lookups. SetDllDirectoryW is resolved at run time
    /// so the call is skipped where kernel32 lacks it.
    /// </summary>
    private static void SetDllLoadPath()
    {
      string zvitPath;
      // Определяем путь к unicrypt.dll
      if (IntPtr.Size == 4)
      {
        // 32-разрядная версия
        zvitPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86");
      }
      else
      {
        // 64-разрядная версия
        zvitPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");
      }
      // и добавляем его в путь поиска dll
      Environment.SetEnvironmentVariable("Path", zvitPath + ";" + Environment.GetEnvironmentVariable("Path"));
      // еще пусть расшарится и для динамически подгружаемых библиотек
      IntPtr h = WinApi.GetProcAddress(WinApi.LoadLibrary("kernel32.dll"), "SetDllDirectoryW");
      if (h != IntPtr.Zero)
      {
        // использовать SetDllDirectory без WinForms
        (Marshal.GetDelegateForFunctionPointer(h, typeof(SetDllDirectoryProc)) as SetDllDirectoryProc)(zvitPath);
      }

    }

    /// <summary>
    /// Defaults load first so the file only overrides them. AppData and LogDir are then forced to
    /// the install directory, whatever the file says.
    /// </summary>
    private static void LoadConfig()
    {
      // Настройки по умолчанию
      Cfg.InitSystemDefault();
      // Наши собственные настройки
      Cfg.InitFromFile(Path.Combine(Path.GetDirectoryName(typeof(ServiceMain).Assembly.Location), "edi.exe.config"));
      string curDir = AppDomain.CurrentDomain.BaseDirectory;
      Cfg.AppData = curDir;
      Cfg.LogDir = Path.Combine(Cfg.AppData, "log");
      FdCfg.Get(null);
    }

    /// <summary>
    /// When Cfg.Log is null, the fallbacks are all levels, prefix "fd-" and 5 files.
    /// </summary>
    private static void StartLog()
    {
      // Определим каталоги для файлового лога библиотеки edi.dll
      if (!Directory.Exists(Cfg.LogDir))
      {
        Directory.CreateDirectory(Cfg.LogDir);
      }
      EdiLogger.LogDir = Cfg.LogDir;
      EdiLogger.LogLevel = Cfg.Log != null ? Cfg.Log.Level : EdiLogLevel.All;
      EdiLogger.LogPrefix = Cfg.Log != null ? Cfg.Log.Prefix : "fd-";
      EdiLogger.MaxFiles = Cfg.Log != null ? Cfg.Log.MaxFiles : 5;
      // и запустим сам лог
      EdiLogger.Start();
      EdiLogger.Write(EdiLogLevel.Info, "Start");
      if (Cfg.ExternalApi.LogCalls)
      {
        WAFLogger.Instance.LogDir = Cfg.LogDir;
        WAFLogger.Instance.LogLevel = EdiLogLevel.Info;
        WAFLogger.Instance.LogPrefix = "FDWAF_";
        WAFLogger.Instance.MaxFiles = Cfg.Log != null ? Cfg.Log.MaxFiles : 5;
        WAFLogger.Instance.Start();
      }
    }

    /// <summary>
    /// MELVILIA only loads config from a path, so a minimal document goes through a temp file. A failed
    /// delete is ignored, so a leftover temp file does not stop startup.
    /// </summary>
    private static void InitMelvilia()
    {
      EdiLogger.LogTrace("InitMelvilia", "Try init MELVILIA");
      // Инициализим работу с MELVILIA
      string fname = Path.GetTempFileName();
      try
      {
        File.WriteAllText(fname, "<?xml version=\"1.0\"?><MELVILIA />");
        CurrentConfig.LoadConfigFullPath(fname);
      }
      finally
      {
        try
        {
          File.Delete(fname);
        }
        catch
        {
        }
      }
      MELVILIAEnvironment.CurrEnvironment.Provider.OnlyLocal = true;
      MELVILIAEnvironment.IsClient = true;
      MELVILIAEnvironment.CurrEnvironment.Provider.AddSimpleType(typeof(IZApplicationVB), "Edi.Models.MivenoIfaces.ZApplicationVBImpl", null, null, true);
      Array.Sort(NNCharCodes);
      // Null or empty codes never match. The input is upper-cased before searching the sorted
      // list.
      ReportDraw.NaklFunctionCheck = charCode => !string.IsNullOrEmpty(charCode) && Array.BinarySearch(NNCharCodes, charCode.ToUpper()) >= 0;
    }

    /// <summary>
    /// A failed Init is only logged, so startup carries on without working crypto.
    /// </summary>
    private static void InitCrypt()
    {
      EdiLogger.LogEnter("MivenoEDISvc.InitCrypt");
      // Инициализим работу с библиотекой шифрования
      UniCryptWrapper.ServerToken = new ServerTokenImpl();
      UniCryptWrapper.CryptSrvReq = new UniCryptSrvReqImpl();
      if (UniCryptWrapper.Init(Path.Combine(Cfg.CryptDir, "crypt.ini"), Cfg.CryptDir, Cfg.CrtRoot))
      {
        EdiLogger.LogTrace("MivenoEDISvc.InitCrypt", "Crypt init OK");
      }
      else
      {
        EdiLogger.LogError("MivenoEDISvc.InitCrypt", "Crypt init failed");
      }
      EdiLogger.LogLeave("MivenoEDISvc.InitCrypt");
    }

    public static void Terminate()
    {
      UniCryptWrapper.Terminate();
      StopLog();
    }

    private static void StopLog()
    {
      if (Cfg.ExternalApi.LogCalls)
      {
        WAFLogger.Instance.Stop();
      }
      EdiLogger.Write(EdiLogLevel.Info, "Stop");
      EdiLogger.Stop();
    }

    /// <summary>
    /// Servers start in dependency order, and the HTTP server takes the licence server. The first
    /// exception stops the rest and is only logged.
    /// </summary>
    public static void Start()
    {
      try
      {
        _LicServer = new FdLicServer();
        _LicServer.Start();
        _CrtRootServer = new FdCrtRootServer();
        _CrtRootServer.Start();
        FdRtfTmplServer.Start();
        _HttpServer = new FdHttpServer(_LicServer);
        _HttpServer.Start();
      }
      catch (Exception ex)
      {
        EdiLogger.LogException("ServiceMain.Start", ex);
      }
    }
    /// <summary>
    /// Servers are nulled after stopping so a repeated Stop skips them. An exception stops the
    /// remaining shutdown steps.
    /// </summary>
    public static void Stop()
    {
      try
      {
        if (_HttpServer != null)
        {
          _HttpServer.Stop();
          _HttpServer = null;
        }
        if (_LicServer != null)
        {
          _LicServer.Stop();
          _LicServer = null;
        }
        if (_CrtRootServer != null)
        {
          _CrtRootServer.Stop();
          _CrtRootServer = null;
        }
        FdRtfTmplServer.Stop();
      }
      catch (Exception ex)
      {
        EdiLogger.LogException("ServiceMain.Stop", ex);
      }
    }

    /// <summary>
    /// This is used only to see if the server answers, and the returned version is discarded.
    /// </summary>
    public static void CheckConnection()
    {
      FdMainApi.GetServerVersion();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int SetDllDirectoryProc(string lpPathName);
  }
}
