/*
 * Keeps a local JSON snapshot of the certificate and key entries that the server's
 * /svc/getcertkeys endpoint reports for each EDRPOU, and tells whether that snapshot still matches
 * the server. Store sends one XML request per code, merges every returned CertKeysArray, clears
 * secret contents and writes the result to _fileName. Restore reads that same file back with all
 * key flags and contents cleared. StoredSertKeyListChanged repeats the fetch and compares it with
 * the file's contents. The only state the three methods share is the file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using Edi.Models.Xchg;
using Newtonsoft.Json;

namespace LibEdi;

public class CertKeyStoredList
{
    /// <summary>
    /// The file sits next to the entry assembly; GetEntryAssembly can return null, so this
    /// library's own assembly location is used then.
    /// </summary>
    private static string _fileName = Path.Combine(
        Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(CertKeyStoredList).Assembly).Location), "CertKeyStoredList.json");

    public static void Store(List<string> lstEdrpou)
    {
        var ret = new SvcStoreCertKeysListReq();
        foreach (string edrpou in lstEdrpou)
        {
            SvcGetCertKeysReq req = new SvcGetCertKeysReq();
            req.Edrpou = edrpou;
            SvcGetCertKeysResp data = null;
            XmlSerializer requestSerializer = new XmlSerializer(typeof(SvcGetCertKeysReq));
            XmlSerializer responseSerializer = new XmlSerializer(typeof(SvcGetCertKeysResp));
            StringBuilder sw = new StringBuilder();
            using (var client = new WebClient())
            {
                using (StringWriter textWriter = new StringWriter(sw))
                {
                    requestSerializer.Serialize(textWriter, req);
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                    string strData = client.UploadString(Cfg.Server.ConnString + "/svc/getcertkeys", sw.ToString());
                    using (StringReader textReader = new StringReader(strData))
                    {
                        data = (SvcGetCertKeysResp)responseSerializer.Deserialize(textReader);
                    }
                }
            }
            // An EDRPOU without keys is skipped, so the rest of the batch is still fetched and
            // stored, matching how StoredSertKeyListChanged builds its list.
            if (data.CertKeysResp == null)
                continue;
            ret.CertKeysArray.AddRange(data.CertKeysResp.CertKeysArray);
        }
        foreach (var ck in ret.CertKeysArray)
        {
            // IsKeyOK and IsPwdOK are set from whether key and password were present before those
            // contents, along with Cert, are nulled, so none of them reach the JSON file.
            ck.CertKeyList.ForEach(x =>
            {
                x.IsKeyOK = x.Key != null;
                x.IsPwdOK = x.Password != null;
                x.Password = null;
                x.Cert = null;
                x.Key = null;
            });
        }
        var data1 = JsonConvert.SerializeObject(ret);
        File.WriteAllText(_fileName, data1);
    }

    public static SvcStoreCertKeysListReq Restore()
    {
        SvcStoreCertKeysListReq ret = new SvcStoreCertKeysListReq();
        // If there is no file, an empty request object is returned.
        if (File.Exists(_fileName))
        {
            string data = "";
            // Read errors are swallowed; data stays empty and the empty default object is kept.
            try
            {
                data = File.ReadAllText(_fileName);
            }
            catch (Exception e)
            {
                ;
            }
            if (!String.IsNullOrEmpty(data))
            {
                ret = JsonConvert.DeserializeObject<SvcStoreCertKeysListReq>(data);
            }
            // The flags saved by Store are reset to false here, so every restored entry reports
            // neither key nor password until the caller fills them.
            foreach (var ck in ret.CertKeysArray)
            {
                ck.CertKeyList.ForEach(x =>
                {
                    x.IsKeyOK = false;
                    x.IsPwdOK = false;
                    x.Password = null;
                    x.Cert = null;
                    x.Key = null;
                });
            }
        }
        return ret;
    }

    /// <summary>
    /// Returns true when the server's current list differs from the saved one. If the server
    /// returns nothing, the result is false even if the file holds entries. If the counts differ,
    /// the result is true, e.g. 3 on the server against 2 in the file. Otherwise every stored group
    /// and entry must be found on the server.
    /// </summary>
    public static bool StoredSertKeyListChanged(List<string> lstEdrpou)
    {
        SvcStoreCertKeysListReq ret = new SvcStoreCertKeysListReq();
        SvcStoreCertKeysListReq stored = new SvcStoreCertKeysListReq();
        if (lstEdrpou != null)
        {
            foreach (string edrpou in lstEdrpou)
            {
                SvcGetCertKeysReq req = new SvcGetCertKeysReq();
                req.Edrpou = edrpou;
                SvcGetCertKeysResp data = null;
                XmlSerializer requestSerializer = new XmlSerializer(typeof(SvcGetCertKeysReq));
                XmlSerializer responseSerializer = new XmlSerializer(typeof(SvcGetCertKeysResp));
                StringBuilder sw = new StringBuilder();
                using (var client = new WebClient())
                {
                    using (StringWriter textWriter = new StringWriter(sw))
                    {
                        requestSerializer.Serialize(textWriter, req);
                        client.Encoding = Encoding.UTF8;
                        client.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        string strData = client.UploadString(Cfg.Server.ConnString + "/svc/getcertkeys", sw.ToString());
                        using (StringReader textReader = new StringReader(strData))
                        {
                            data = (SvcGetCertKeysResp)responseSerializer.Deserialize(textReader);
                        }
                    }
                }
                if (data.CertKeysResp != null)
                    ret.CertKeysArray.AddRange(data.CertKeysResp.CertKeysArray);
            }
        }
        string data1 = "";
        if (File.Exists(_fileName))
        {
            try
            {
                data1 = File.ReadAllText(_fileName);
            }
            catch (Exception e)
            {
                ;
            }
            if (!String.IsNullOrEmpty(data1))
            {
                stored = JsonConvert.DeserializeObject<SvcStoreCertKeysListReq>(data1);
            }
        }
        if (ret.GetCertKeyQty == 0) return false;
        if (ret.GetCertKeyQty > 0 && ret.GetCertKeyQty != stored.GetCertKeyQty)
            return true;
        foreach (var edrpou in stored.CertKeysArray)
        {
            // Groups match by EDRPOU and Dept, and a null Dept is treated as equal to an empty
            // one.
            var x = ret.CertKeysArray.Where((x) => x.Edrpou == edrpou.Edrpou && (x.Dept ?? "") == (edrpou.Dept ?? "")).FirstOrDefault();
            if (x == null) return true;
            foreach (var certKey in edrpou.CertKeyList)
            {
                // Certificate names must match exactly, while null key names are treated as equal
                // to empty ones.
                var cx = x.CertKeyList.Where((x) => x.CertFileName == certKey.CertFileName && x.CertFileFullName == certKey.CertFileFullName && (x.KeyFileName ?? "") == (certKey.KeyFileName ?? "") && (x.KeyFileFullName ?? "") == (certKey.KeyFileFullName ?? "")).FirstOrDefault();
                if (cx == null) return true;
            }
        }
        return false;
    }
}
