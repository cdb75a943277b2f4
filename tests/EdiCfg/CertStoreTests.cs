/*
 * Stores a real key and certificate in a running service through FormMain, then reads them back. A
 * CA server issues the certificate for a PKCS#10 request made by the crypto library. The form
 * sends the pair to the service and lists the taxpayer code and the stored file, and the service
 * returns the same certificate to a client call. Deleting the selected row then empties both
 * lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Edi.Models.Xchg;
using EdiCfg;
using LibEdi;
using Tests.Service;
using Xunit;

namespace Tests.EdiCfg
{
    /// <summary>The certificate and key store of the running service, as the settings program keeps it.</summary>
    [Collection("EdiCfg")]
    public class CertStoreTests
    {
        [Fact]
        public void CertKeys_AreStoredListedByTaxpayerAndRemoved()
        {
            Ui.InitCrypt();
            using (var svc = new ServiceFixture())
            {
                // A key with its encryption certificate, issued by the CA stand-in.
                var ca = new CaServer.Server(ProcessRun.FreePort(), Path.Combine(svc.Dir, "ca"));
                ca.Start();
                var info = new UAReqInfo { Name = "Петренко Петро", OrganizationName = "ТОВ Тест", EDRPOU = "12345678", DRFO = "1234567890" };
                // Zero is success. The key and the request are the outputs used next, and the
                // other outputs are discarded.
                Assert.Equal(0, UniCryptWrapper.CreateSimpleCertRequest(9, info, "secret", out var key, out _, out _, out var request, out _, true, false));
                byte[] cert;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/pkcs10";
                    // The CA answers the posted request with the issued certificate bytes.
                    cert = wc.UploadData(ca.Url, request);
                }
                ca.Stop();

                // The item carries both the bytes and their file names, and the grid later shows
                // CertFileName.
                var item = new CertKeyListItemEx
                {
                    Cert = cert, Key = key, Password = "secret", CertFileName = "enc.crt", KeyFileName = "key.dat",
                    CertFileFullName = Path.Combine(svc.Dir, "enc.crt"), KeyFileFullName = Path.Combine(svc.Dir, "key.dat")
                };
                var req = new SvcStoreCertKeysListReq();
                req.CertKeysArray.Add(new SvcStoreCertKeysItem { Edrpou = "12345678", Dept = "", CertKeyList = new CertKeyListEx { item } });
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        f.Show();
                        // Shown, the form reads the settings beside the tests: the service is the fixture's.
                        Cfg.Server.Port = (ushort)new System.Uri(svc.Url("/")).Port;
                        // StoreCertKeys sends the request to the service on that port and returns
                        // the service's response.
                        var resp = (ResponseBase)Ui.Call(f, "StoreCertKeys", req);
                        Assert.True(resp.Code == Edi.Models.Errors.OK, resp.Message);
                        Ui.Call(f, "FillComboEdrpou");
                        Assert.Equal("12345678", Ui.Field<ToolStripComboBox>(f, "comboEdrpou").SelectedItem);
                        var grid = Ui.Field<DataGridView>(f, "dgCertKey");
                        Assert.Equal("enc.crt", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["CertFileName"].Value);
                        // The client asks the service for the stored certificate of a code.
                        Assert.Equal(System.Convert.ToBase64String(cert), (string)Assert.Single(svc.Call("/svc/getstoredcert", new { Edrpou = "12345678", Dept = "" })["CertKeyArray"])["Cert"]);

                        grid.Rows[0].Selected = true;
                        // DeleteCertKeys acts on the selected row; once the only pair is gone,
                        // both the grid and the taxpayer combo are empty.
                        Ui.Call(f, "DeleteCertKeys");
                        Assert.Equal(0, grid.RowCount);
                        Assert.Empty(Ui.Field<ToolStripComboBox>(f, "comboEdrpou").Items);
                    }
                });
            }
        }
    }
}
