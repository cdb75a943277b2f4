using System;
using System.Linq;

using TelleTor;

namespace LannoTec
{
  internal static class Program
  {
    /// <summary>
    /// Пуск клиента: задачи обновления (FdUpdater), затем сервис libediclient.dll на локальном пути до Enter
    /// </summary>
    static void Main(string[] args)
    {
      //-httpPath:name - FdUpdater передает его при перезапусках
      string httpPath = args.FirstOrDefault(a => a.StartsWith(FdUpdater.HTTPPATH_ARG + ":", StringComparison.OrdinalIgnoreCase))?.Substring(FdUpdater.HTTPPATH_ARG.Length + 1);
      FdCfg.LocalHttpPath = httpPath;
      if (FdUpdater.Run(args) || FdUpdater.RunUpdates())
      {
        return;
      }
      ServiceInterop svc = new ServiceInterop();
      svc.Initialize(httpPath);
      svc.CheckConnection();
      svc.Start();
      Console.ReadLine();
      svc.Stop();
      svc.Terminate();
    }
  }
}
