/*
 * Response model reporting a service's version, address, host machine name and directory.
 */
using System;

namespace Edi.Models.Xchg {
  public class SvcVerResp : ResponseBase {
    public string Version { get; set; }
    public string SvcAddr { get; set; }
    public string MachineName { get; set; }
    public string SvcDir { get; set; }
  }
}
