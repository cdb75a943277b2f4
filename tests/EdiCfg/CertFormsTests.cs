/*
 * Drives the settings program's certificate dialogs on the UI thread that Ui.Run provides.
 * MakeCert writes a DER certificate whose subject carries the fields the crypto library reads,
 * with a key usage that marks it for signing or for encryption. The tests open FormCertInfo,
 * FormCertKeysSelect, FormCreateSelfSigned, FormEnterPwd and FormMain on such files or lists. They
 * reach the forms' private controls and handlers through Ui and check what each form shows or
 * writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Edi.Models.Xchg;
using EdiCfg;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Tests.EdiCfg
{
    [Collection("EdiCfg")]
    public class CertFormsTests
    {
        static CertFormsTests()
        {
            // The crypto library is set up once for the class, before any of its tests runs.
            Ui.InitCrypt();
        }

        /// <summary>A user certificate with the subject fields the crypto library reads.</summary>
        static string MakeCert(string dir, string file, string edrpou, bool forEncryption)
        {
            var random = new SecureRandom();
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
            var keys = gen.GenerateKeyPair();
            // Position, region, organization identifier and serial number follow the name.
            // FormCertInfo shows the code after "UA-" and the number after "TINUA-".
            var oids = new[] { X509Name.CN, X509Name.T, X509Name.ST, new DerObjectIdentifier("2.5.4.97"), X509Name.SerialNumber };
            var values = new[] { "Петренко Петро", "Директор", "Київська", "UA-" + edrpou, "TINUA-1234567890" };
            var cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(BigInteger.ProbablePrime(64, random));
            cg.SetIssuerDN(new X509Name("CN=Test CA"));
            cg.SetSubjectDN(new X509Name(oids, values));
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cg.SetPublicKey(keys.Public);
            // The key usage is critical: KeyAgreement marks the encryption certificate and
            // DigitalSignature the signing one, and FormCertInfo warns only for the signing one.
            cg.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(forEncryption ? KeyUsage.KeyAgreement : KeyUsage.DigitalSignature));
            // The certificate is signed with its own key, under the issuer name Test CA.
            var cert = cg.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", keys.Private, random));
            var path = Path.Combine(dir, file);
            File.WriteAllBytes(path, cert.GetEncoded());
            return path;
        }

        [Fact]
        public void CertInfo_ShowsTheSubjectAndWarnsWhenNotForEncryption()
        {
            var dir = ProcessRun.NewFolder();
            var sign = MakeCert(dir, "sign.crt", "12345678", false);
            var enc = MakeCert(dir, "enc.crt", "12345678", true);
            Ui.Run(() =>
            {
                using (var f = new FormCertInfo(new FileInfo(sign)))
                {
                    var text = Ui.Field<RichTextBox>(f, "rtInfo").Text;
                    // A signing certificate's text opens with the warning, then lists the subject
                    // fields after their resource captions.
                    Assert.StartsWith(Ui.Res("WarningNotForEnc"), text);
                    Assert.Contains(Ui.Res("EdrpouInstitution") + "12345678", text);
                    Assert.Contains(Ui.Res("DRFOperson") + "1234567890", text);
                    Assert.Contains(Ui.Res("Position") + "Директор", text);
                    Assert.Contains(Ui.Res("Region") + "Київська", text);
                    Assert.Contains("sign.crt", f.Text);
                }
                using (var f = new FormCertInfo(new FileInfo(enc)))
                    Assert.DoesNotContain(Ui.Res("WarningNotForEnc"), Ui.Field<RichTextBox>(f, "rtInfo").Text);
            });
        }

        [Fact]
        public void SelfSigned_WithAnEmptyHost_IsMadeForLocalhost()
        {
            var pfx = Path.Combine(ProcessRun.NewFolder(), "ssl.pfx");
            string pass = null;
            Ui.Run(() =>
            {
                // The constructor that takes the host string is not public, so it is called
                // through reflection with an empty host.
                using (var f = (FormCreateSelfSigned)Activator.CreateInstance(typeof(FormCreateSelfSigned),
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { "" }, null))
                {
                    // A host of one space counts as empty, so the certificate is made for
                    // localhost. The password is whatever the form filled in, and it is needed
                    // later to open the PFX.
                    Ui.Field<TextBox>(f, "edHost").Text = " ";
                    Ui.Field<TextBox>(f, "edFile").Text = pfx;
                    pass = Ui.Field<TextBox>(f, "edPass").Text;
                    Ui.Call(f, "btOk_Click", null, EventArgs.Empty);
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
            });
            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx, pass);
            Assert.Equal("CN=localhost", cert.Subject);
        }

        [Fact]
        public void TokenKeyCheck_WithTheServiceUnreachable_FindsNoKey()
        {
            var cert = File.ReadAllBytes(MakeCert(ProcessRun.NewFolder(), "enc.crt", "12345678", true));
            using (new SettingsDir())
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        Ui.Call(f, "LoadDefConfig");
                        // The port comes from ProcessRun.FreePort and no service listens there, so
                        // the token check returns an error code rather than finding a key.
                        Cfg.Server.Port = (ushort)ProcessRun.FreePort();
                        Assert.NotEqual(0, (int)Ui.Call(f, "CertTokenMach", new CryptoTokenId(), cert));
                    }
                });
        }

        [Fact]
        public void CertKeysSelect_ListsTheFolderNotYetLoaded_EncryptionCertificatesFirst()
        {
            var dir = ProcessRun.NewFolder();
            MakeCert(dir, "a-sign.crt", "12345678", false);
            MakeCert(dir, "b-enc.crt", "12345678", true);
            var loaded = MakeCert(dir, "c-enc.crt", "12345678", true);
            Ui.Run(() =>
            {
                // c-enc.crt is passed as already loaded and drops out of the list. Of the rest,
                // the encryption certificate comes first, numbered 1, and the signing one second,
                // in grey.
                using (var f = new FormCertKeysSelect(new System.Collections.Generic.List<string> { loaded }))
                {
                    Ui.Field<TextBox>(f, "edDir").Text = dir;
                    var items = Ui.Field<ListView>(f, "lvLoadedCerts").Items.Cast<ListViewItem>().ToArray();
                    Assert.Equal(new[] { "1 b-enc.crt", "2 a-sign.crt" }, items.Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text));
                    Assert.Equal(System.Drawing.Color.Gray, items[1].ForeColor);
                }
            });
        }

        [Fact]
        public void CertKeyGrid_ShowsOnlyTheColumnsSomeRowFills_AndMarksAMissingPassword()
        {
            // Dept is empty and no item names a token, so those columns are hidden while
            // KeyFileName is shown. The second item has no password, so its PwdExists cell turns
            // red.
            var req = new SvcStoreCertKeysListReq();
            req.CertKeysArray.Add(new SvcStoreCertKeysItem
            {
                Edrpou = "12345678",
                Dept = "",
                CertKeyList = new CertKeyListEx
                {
                    new CertKeyListItemEx { CertFileName = "a.crt", KeyFileName = "a.key", Password = "p" },
                    new CertKeyListItemEx { CertFileName = "b.crt", KeyFileName = "b.key" },
                }
            });
            using (new SettingsDir())
            Ui.Run(() =>
            {
                using (var f = new FormMain())
                {
                    f.Show();
                    Ui.Call(f, "FillGrid", req);
                    var grid = Ui.Field<DataGridView>(f, "dgCertKey");
                    Assert.Equal(2, grid.RowCount);
                    Assert.False(grid.Columns["Dept"].Visible);
                    Assert.False(grid.Columns["Token"].Visible);
                    Assert.True(grid.Columns["KeyFileName"].Visible);
                    Assert.Null(grid.Rows[0].Cells["PwdExists"].Value);
                    Assert.Equal(System.Drawing.Color.Red, grid.Rows[1].Cells["PwdExists"].Style.BackColor);
                }
            });
        }

        [Fact]
        public void EnterPwd_SaveNeedsCodeMatchingPasswordsAndAKeyPlace()
        {
            var keyDir = ProcessRun.NewFolder();
            Ui.Run(() =>
            {
                using (var f = new FormEnterPwd())
                {
                    f.Show();
                    var save = Ui.Field<Button>(f, "btSave");
                    // The folder "none" does not exist under keyDir, so Save stays off even with a
                    // code and a password; pointing at the existing folder turns it on.
                    f.KeyLocation = (FormEnterPwd.KeyLocationType.Dir, Path.Combine(keyDir, "none"));
                    f.EDRPOU = "12345678";
                    f.Password = "secret";
                    Assert.False(save.Enabled);
                    f.KeyLocation = (FormEnterPwd.KeyLocationType.Dir, keyDir);
                    Assert.True(save.Enabled);

                    // A different confirmation disables Save and shows the mismatch label; setting
                    // Password alone makes the two boxes match again.
                    Ui.Field<Infragistics.Win.UltraWinEditors.UltraTextEditor>(f, "edPwd2").Text = "other";
                    Assert.False(save.Enabled);
                    Assert.True(Ui.Field<Label>(f, "labelPwdNotMath").Visible);

                    f.Password = "secret";
                    f.EDRPOU = "";
                    Assert.False(save.Enabled);
                    f.EDRPOU = "12345678";
                    // An empty code disables Save, and a cloud key location needs no path at all.
                    f.KeyLocation = (FormEnterPwd.KeyLocationType.CloudKey, "");
                    Assert.True(save.Enabled);
                }
            });
        }
    }
}
