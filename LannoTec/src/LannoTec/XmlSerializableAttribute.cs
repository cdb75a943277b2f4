/*
 * Marker attribute for fields and properties; it carries no data.
 */
using System;
using System.Xml.Serialization;
 
namespace LannoTec
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  internal class XmlSerializableAttribute : Attribute
  {
  
  }
}
