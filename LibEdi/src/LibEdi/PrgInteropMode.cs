/*
 * Serializable choice between PrgNone (0) and Prg1C (1).
 */
using System;
namespace LibEdi
{
  [Serializable]
  public enum PrgInteropMode
  {
    PrgNone     = 0,
    Prg1C       = 1
  }
}
