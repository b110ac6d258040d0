using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>The files the installer, the watchdog and the agent share: Property.xml and the keys, ThirdPartyStatus.json, SelectiveDataCollection.json.</summary>
    public class UtilityFilesTests
    {
        public UtilityFilesTests() { var unused = Setup.InstallFolder; }

        [Fact]
        public void LoadDataReadsThePropertiesTheKeysAndTheCommandsInForce()
        {
            File.WriteAllText(LocalStorage.GetPropertyFile(), "<?xml version=\"1.0\"?><properties>" +
                "<customerkey value=\"CK-1\"/><server_domain_name value=\"garnerix.test\"/><use_proxy value=\"1\"/>" +
                "<proxy_password value=\"p&amp;w\"/><product_type value=\"BACKUP\"/><is_server_certificate_signed_by_ca value=\"0\"/></properties>");
            XmlTemplate.MakeSystemKeyXML(LocalStorage.GetSystemKeyFile(), "SK-1");
            JsonTemplate.MakeAccountIdJson(LocalStorage.GetAccountIdFile(), "AID-1");
            File.WriteAllText(LocalStorage.GetCmdFile(AllCommand.SCAN_CONNECTION.ToString()), "1");
            File.WriteAllText(LocalStorage.GetCmdFile(AllCommand.UPGRADE.ToString()), "0");
            try
            {
                Parameters.LoadData(Parameters.CTR_NoSleep);

                Assert.Equal(("CK-1", "garnerix.test", "1", "0", ProductType.BACKUP), (Parameters.CustomerKey,
                    Parameters.ServerDomainName, Parameters.UseProxy, Parameters.IsServerCertificateSignedByCA, Parameters.ProdType));
                Assert.Equal("p&w", SecureStringHelper.GetStringFromSS(Parameters.ProxyPassword));
                Assert.Equal(("SK-1", "AID-1"), (Parameters.SystemKey, Parameters.AccountId));
                Assert.Equal("https://garnerix.test/api/status", Parameters.StatusURL);
                Assert.True(Parameters.CmdEnabled[(int)AllCommand.SCAN_CONNECTION]);
                Assert.False(Parameters.CmdEnabled[(int)AllCommand.UPGRADE]);
            }
            finally
            {
                File.Delete(LocalStorage.GetCmdFile(AllCommand.SCAN_CONNECTION.ToString()));
                Parameters.ProdType = ProductType.ASSESS;
            }
        }

        [Fact]
        public void AnAccountIdFileWithoutTheKeyKeepsTheAccountIdInForce()
        {
            Parameters.AccountId = "AID-KEPT";
            File.WriteAllText(LocalStorage.GetAccountIdFile(), "{\"other\":1}");
            Assert.Equal("AID-KEPT", JsonTemplate.GetAccountId(LocalStorage.GetAccountIdFile(), true));
        }

        [Fact]
        public void ThirdPartyStatusKeepsEachProductsKeysInItsFile()
        {
            File.Delete(LocalStorage.GetThirdPartyStatusFile());
            new ThirdPartyStatus("asrAgent", "installStatus").SetStatus("Installing_agent");
            new ThirdPartyStatus("asrAgent", "uninstallStatus").SetStatus("success");
            new ThirdPartyStatus("msSql", "installStatus").SetStatus("N/A");
            new ThirdPartyStatus("asrAgent", "installStatus").RemoveProperty("uninstallStatus");

            JObject json = JObject.Parse(File.ReadAllText(LocalStorage.GetThirdPartyStatusFile()));
            Assert.Equal("{\"asrAgent\":{\"installStatus\":\"Installing_agent\"},\"msSql\":{\"installStatus\":\"N/A\"}}",
                json.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("Installing_agent", new ThirdPartyStatus("asrAgent", "installStatus").GetStatus());
            Assert.Equal("", new ThirdPartyStatus("dma", "installStatus").GetStatus());
        }

        [Fact]
        public void SelectiveDcTellsWhatIsCollectedAndWhatChanged()
        {
            File.Delete(LocalStorage.GetSelectiveDataCollectionFile());
            SelectiveDc.Load(true, Parameters.CTR_NoSleep);
            Assert.True(File.Exists(LocalStorage.GetSelectiveDataCollectionFile()));
            Assert.True(SelectiveDc.GetStatus(TagName.PROCESSOR_DATA, out bool changed, out bool enabled));
            Assert.False(changed);
            Assert.False(SelectiveDc.GetStatus(TagName.PROCESS_TRACE_DATA, out changed, out enabled));

            SelectiveDc.SetDc(new List<TagName> { TagName.PROCESSOR_DATA }, false, Parameters.CTR_NoSleep);
            SelectiveDc.Load(false, Parameters.CTR_NoSleep);
            Assert.False(SelectiveDc.GetStatus(TagName.PROCESSOR_DATA, out changed, out enabled));
            Assert.True(changed);
            SelectiveDc.GetStatus(TagName.PROCESSOR_DATA, out changed, out enabled);
            Assert.False(changed);
            Assert.True(SelectiveDc.GetStatus(TagName.MEMORY_DATA, out changed, out enabled));

            File.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), "not json");
            SelectiveDc.Load(false, Parameters.CTR_NoSleep);
            Assert.True(SelectiveDc.GetStatus(TagName.PROCESSOR_DATA, out changed, out enabled));
            Assert.True(changed);
        }
    }
}
