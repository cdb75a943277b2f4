using System;
using System.IO;
using System.Text;
using System.Xml;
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
            var item = JsonConvert.DeserializeObject<NewsItem>("{\"id\":7,\"subject\":\"S\",\"date\":\"2024-03-24 10:05:00\"}");
            Assert.Equal(new DateTime(2024, 3, 24, 10, 5, 0), item.Date);
            Assert.Equal("S", item.Subject);

            var json = JsonConvert.SerializeObject(item);
            Assert.Contains("\"date\":\"2024-03-24 10:05:00\"", json);
            Assert.Throws<FormatException>(() => JsonConvert.DeserializeObject<NewsItem>("{\"date\":\"24.03.2024\"}"));
        }

        [Fact]
        public void TransportHeaderGoesBeforeTheDocumentAndIsReadBack()
        {
            var hdr = new MailHeader();
            hdr.Add(MailHeader.HeaderKeys.FILENAME, "Звіт.xml");
            hdr.SetValue(MailHeader.HeaderKeys.EDRPOU, "12345678");
            hdr.HdrKvtDocType = MailHeader.KvtDocType.ReSentRTFDoc;
            var body = Encoding.UTF8.GetBytes("<doc/>");
            var block = new byte[hdr.GetBlock().Length + body.Length];
            hdr.GetBlock().CopyTo(block, 0);
            body.CopyTo(block, block.Length - body.Length);

            var read = new MailHeader();
            Assert.True(read.ParseBlock(block, out var data));
            Assert.Equal(body, data);
            Assert.Equal("Звіт.xml", read.GetValue(MailHeader.HeaderKeys.FILENAME));
            Assert.Equal("0", read.GetValue(MailHeader.HeaderKeys.KVTNUM, "0"));
            Assert.Equal(MailHeader.KvtDocType.ReSentRTFDoc, read.HdrKvtDocType);

            Assert.False(new MailHeader().ParseBlock(body, out var same));
            Assert.Same(body, same);
        }

        [Fact]
        public void UserSettingsAreLoadedAndSavedBackIntoTheirFile()
        {
            var dir = ProcessRun.NewFolder();
            var file = Path.Combine(dir, "UserSettings.cfg");
            File.WriteAllText(file, "<?xml version=\"1.0\"?><configuration><server host=\"127.0.0.1\" port=\"9091\" /><log level=\"TRACE\" /><keep a=\"1\" /></configuration>");

            Cfg.InitFromUserCfg(file);
            Assert.Equal(9091, Cfg.Server.Port);
            Assert.Equal(EdiLogLevel.TRACE, Cfg.Log.Level);
            Assert.Equal(30, Cfg.SDO.Timeout);

            Cfg.Server.Port = 9092;
            Cfg.UserCfgFileName = file;
            Cfg.SaveUserSetings();

            var doc = new XmlDocument();
            doc.Load(file);
            Assert.Equal("9092", doc.SelectSingleNode("/configuration/server/@port").Value);
            Assert.Equal("127.0.0.1", doc.SelectSingleNode("/configuration/server/@host").Value);
            Assert.NotNull(doc.SelectSingleNode("/configuration/keep"));
            Assert.Equal("30", doc.SelectSingleNode("/configuration/sdo/@timeout").Value);
        }
    }
}
