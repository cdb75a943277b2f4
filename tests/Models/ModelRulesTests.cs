/*
 * Checks model and configuration rules of the library in isolation: the JSON date form of news
 * items, the header block placed before a transported document, the log sharing a folder with
 * other dated files, user settings saved back to their XML file, and a GovDelReq that fills its
 * keys from storage and validates. Inputs are built in memory or in a fresh temp folder from
 * ProcessRun, but Cfg is static state shared by the whole test run.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Models
{
    public class ModelRulesTests
    {
        [Fact]
        public void NewsDatesAreReadAndWrittenInThePhpApiFormat()
        {
            // Dates in JSON use the text form year-month-day hour:minute:second, separated by a
            // space as in this literal.
            var item = JsonConvert.DeserializeObject<NewsItem>("{\"id\":7,\"subject\":\"S\",\"date\":\"2024-03-24 10:05:00\"}");
            Assert.Equal(new DateTime(2024, 3, 24, 10, 5, 0), item.Date);
            Assert.Equal("S", item.Subject);

            var json = JsonConvert.SerializeObject(item);
            // Serialising writes the same form back, so a value read from the API round-trips
            // unchanged.
            Assert.Contains("\"date\":\"2024-03-24 10:05:00\"", json);
            // A date in another layout, here day.month.year, is rejected with FormatException
            // rather than parsed.
            Assert.Throws<FormatException>(() => JsonConvert.DeserializeObject<NewsItem>("{\"date\":\"24.03.2024\"}"));
        }

        [Fact]
        public void TransportHeaderGoesBeforeTheDocumentAndIsReadBack()
        {
            var hdr = new MailHeader();
            // FILENAME carries Cyrillic text, so the block has to keep non-ASCII characters
            // intact.
            hdr.Add(MailHeader.HeaderKeys.FILENAME, "Звіт.xml");
            hdr.SetValue(MailHeader.HeaderKeys.EDRPOU, "12345678");
            hdr.HdrKvtDocType = MailHeader.KvtDocType.ReSentRTFDoc;
            var body = Encoding.UTF8.GetBytes("<doc/>");
            // The transport block is the header bytes followed directly by the document bytes;
            // GetBlock is called twice, and the copy relies on both calls giving the same length.
            var block = new byte[hdr.GetBlock().Length + body.Length];
            hdr.GetBlock().CopyTo(block, 0);
            body.CopyTo(block, block.Length - body.Length);

            var read = new MailHeader();
            // ParseBlock recognises the header, returns true and hands back only the trailing
            // document bytes in data.
            Assert.True(read.ParseBlock(block, out var data));
            Assert.Equal(body, data);
            Assert.Equal("Звіт.xml", read.GetValue(MailHeader.HeaderKeys.FILENAME));
            // KVTNUM was never set, so GetValue returns the supplied default "0".
            Assert.Equal("0", read.GetValue(MailHeader.HeaderKeys.KVTNUM, "0"));
            Assert.Equal(MailHeader.KvtDocType.ReSentRTFDoc, read.HdrKvtDocType);

            // Bytes without a header are not parsed: ParseBlock returns false and data is the very
            // same array instance, not a copy.
            Assert.False(new MailHeader().ParseBlock(body, out var same));
            Assert.Same(body, same);
        }

        [Fact]
        public void AnEqualsSignAndTheDatesInATransportHeaderAreReadBack()
        {
            // SUBJECT holds a colon and an equals sign, which must come back as text, and the
            // dates are stored as OLE Automation doubles.
            var hd = new TTransHd { EDRPOU = "12345678", SUBJECT = "Рахунок: сума = 100 грн", DATE_BEG = new DateTime(2026, 1, 31).ToOADate(), DATE_END = new DateTime(2026, 2, 28).ToOADate() };
            var read = new TTransHd();
            Assert.True(read.ParseBlock(hd.MakeBlock(), out _));
            Assert.Equal("Рахунок: сума = 100 грн", read.SUBJECT);
            Assert.Equal("12345678", read.EDRPOU);
            // The doubles go through FromOADate so they can be compared as DateTime values.
            Assert.Equal(new DateTime(2026, 1, 31), DateTime.FromOADate(read.DATE_BEG));
            Assert.Equal(new DateTime(2026, 2, 28), DateTime.FromOADate(read.DATE_END));
        }

        [Fact]
        public void TheLogKeepsOtherProgramsDatedFilesAndTakesMessagesAfterItStops()
        {
            // The folder holds a dated file with another prefix and one with the log's own prefix;
            // with MaxFiles 1 the log may prune its own files but must keep the other program's.
            var dir = ProcessRun.NewFolder();
            File.WriteAllText(Path.Combine(dir, "other2024-01-01.txt"), "");
            File.WriteAllText(Path.Combine(dir, "edi2024-01-02.txt"), "");
            var log = new EdiLoggerImpl { LogDir = dir, LogPrefix = "edi", LogLevel = EdiLogLevel.ERROR, MaxFiles = 1 };
            log.Start();
            log.LogError("first");
            // After Stop, the next LogError is expected to return without throwing, and the test
            // passes only if it does.
            log.Stop();
            Assert.True(File.Exists(Path.Combine(dir, "other2024-01-01.txt")));
            log.LogError("after stop");
        }

        [Fact]
        public void UserSettingsAreLoadedAndSavedBackIntoTheirFile()
        {
            var dir = ProcessRun.NewFolder();
            var file = Path.Combine(dir, "UserSettings.cfg");
            File.WriteAllText(file, "<?xml version=\"1.0\"?><configuration><server host=\"127.0.0.1\" port=\"9091\" /><log level=\"TRACE\" /><keep a=\"1\" /></configuration>");

            // The file has server, log and an extra keep element but no sdo section, so
            // SDO.Timeout shows 30 without being read from the file.
            Cfg.InitFromUserCfg(file);
            Assert.Equal(9091, Cfg.Server.Port);
            Assert.Equal(EdiLogLevel.TRACE, Cfg.Log.Level);
            Assert.Equal(30, Cfg.SDO.Timeout);

            Cfg.Server.Port = 9092;
            // UserCfgFileName is set so that the save goes to the same file that was loaded.
            Cfg.UserCfgFileName = file;
            Cfg.SaveUserSetings();

            var doc = new XmlDocument();
            doc.Load(file);
            // The saved file keeps the changed port, the untouched host and the unknown keep
            // element, and it gains an sdo section with timeout 30.
            Assert.Equal("9092", doc.SelectSingleNode("/configuration/server/@port").Value);
            Assert.Equal("127.0.0.1", doc.SelectSingleNode("/configuration/server/@host").Value);
            Assert.NotNull(doc.SelectSingleNode("/configuration/keep"));
            Assert.Equal("30", doc.SelectSingleNode("/configuration/sdo/@timeout").Value);
        }

        [Fact]
        public void ARequestNamingOnlyTheTaxpayerTakesItsStoredKeysAndIsCheckedAsTheServiceDoes()
        {
            // Only Edrpou, Dept and GateId are given; certificate, key and password come from
            // FillStoredData.
            var req = JsonConvert.DeserializeObject<GovDelReq>("{\"Edrpou\":\"12345678\",\"Dept\":\"2\",\"GateId\":\"G1\"}");
            var stored = new CertKeyListItemEx { Cert = new byte[] { 1 }, Key = new byte[] { 2 }, Password = "p" };
            string askedDept = null;
            // The callback acts as the key store: it records the Dept it was asked for and returns
            // one stored item with code OK.
            req.FillStoredData((string e, string d, out CertKeyListItemEx[] data) =>
            {
                askedDept = d;
                data = new[] { stored };
                return new ResponseBase { Code = Errors.OK };
            });
            Assert.Equal("2", askedDept);
            Assert.Equal(stored.Cert, req.Cert);
            Assert.Equal("p", req.Password);
            // With the stored keys copied in, the request passes ThowIfInvalid without throwing.
            req.ThowIfInvalid();

            var noId = new GovDelReq { Edrpou = "12345678" };
            // Without GateId, ThowIfInvalid throws ArgumentException with Msg.MsgNoMsgId; without
            // a certificate, Validate returns false and reports Msg.MsgNoCert.
            Assert.Equal(Msg.MsgNoMsgId, Assert.Throws<ArgumentException>(() => noId.ThowIfInvalid()).Message);
            var noCert = new GovDelReq { GateId = "G1" };
            Assert.False(noCert.Validate(out var err));
            Assert.Equal(Msg.MsgNoCert, err);

            var json = JsonConvert.SerializeObject(new GovDelResp { Code = Errors.SvcEGov, Message = "m" });
            // The response code is written as its integer value, not as the enum's name.
            Assert.Contains("\"Code\":" + (int)Errors.SvcEGov, json);
        }
    }
}
