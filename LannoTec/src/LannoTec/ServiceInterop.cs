/*
 * Forwards lifecycle calls to the static methods of TelleTor.ServiceMain in libediclient.dll,
 * loaded by reflection from the base directory. Initialize must come first, because it loads the
 * assembly and fills the MethodInfo fields the other calls use.
 */
using System;

using System.Reflection;
using System.IO;

namespace LannoTec
{
  internal class ServiceInterop
  {
    MethodInfo _Initialize;
    MethodInfo _Terminate;
    MethodInfo _Start;
    MethodInfo _Stop;
    MethodInfo _CheckConnection;

    public void Initialize(string httpPath)
    {
      GetMethods();
      _Initialize.Invoke(null, new object[] { httpPath });
    }

    public void Terminate()
    {
      _Terminate.Invoke(null, null);
    }

    public void Start()
    {
      _Start.Invoke(null, null);
    }

    public void Stop()
    {
      _Stop.Invoke(null, null);
    }

    public void CheckConnection()
    {
      _CheckConnection.Invoke(null, null);
    }

    private void GetMethods()
    {
      Assembly asm = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libediclient.dll"));
      Type type = asm.GetType("TelleTor.ServiceMain");
      if (type == null)
      {
        throw new Exception("Type not found TelleTor.ServiceMain");
      }
      // A method name that is not found leaves its field null.
      _Initialize = type.GetMethod("Initialize");
      _Terminate = type.GetMethod("Terminate");
      _Start = type.GetMethod("Start");
      _Stop = type.GetMethod("Stop");
      _CheckConnection = type.GetMethod("CheckConnection");
    }
  }
}
