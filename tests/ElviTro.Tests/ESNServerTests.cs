using System;
using System.IO;
using System.Xml;
using EvroVio;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// Shares the host with the other ElviTro tests, which run one after another.
    /// </summary>
    [Collection("ElviTro")]
    public class ESNServerTests {
        private readonly TElviTroHost Host;

        public ESNServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        // a measurement folder as a device uploads it: DATA/Devices/<device>/Measurements/<name> with data.xml and data.bin
        public static string DeviceMeasurement(string DeviceID, int PatientID, string TimeID, int Samples) {
            string Folder = TElviTro.DevicesFolder + "/" + DeviceID + "/Measurements/" + TimeID;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Folder + "/data.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><DATAFile>data.bin</DATAFile><Type>0</Type><TimeID>" + TimeID +
                "</TimeID><Channels>2</Channels><SampleRate>250</SampleRate><Object><ID>" + PatientID + "</ID></Object></ROOT>");
            // 2 channels of 2 bytes per sample: 2500 samples make 10000 bytes. At 250 Hz that is
            // 10 s.
            File.WriteAllBytes(Folder + "/data.bin", new byte[Samples * 2 * 2]);
            return Folder;
        }

        [Fact]
        public void ESNServer_KeepsPatientsMeasurementsAndDiagnoses() {
            TESNServer ESN = Host.Program.DevicesServer.ESNServer;
            bool flCancel = false;
            string Name = "Petrov" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int PatientID = Convert.ToInt32(ESN.CreatePatient("<ROOT><Name>" + Name + " Petr Petrovich</Name><BirthDate>1970-01-01</BirthDate><Domains>RU.MOW.Clinic1</Domains></ROOT>", ref flCancel));
            // A patient in RU.MOW.Clinic1 is found from the parent domain RU.MOW but not from
            // RU.SPB.
            Assert.Equal(PatientID.ToString(), ESN.GetPatientIDsList("<ROOT><Name>" + Name + "</Name><UserDomains>RU.MOW</UserDomains></ROOT>", ref flCancel));
            Assert.Equal("", ESN.GetPatientIDsList("<ROOT><Name>" + Name + "</Name><UserDomains>RU.SPB</UserDomains></ROOT>", ref flCancel));

            string Folder = DeviceMeasurement("ESN-TEST", PatientID, "20261210101010000", 2500);
            bool flExpertProcessed;
            // On first processing no expert has worked on the measurement.
            int MeasurementID = ESN.ProcessMeasurementFolder(Folder, out flExpertProcessed, ref flCancel);
            Assert.False(flExpertProcessed);
            var Result = new XmlDocument();
            Result.Load(Folder + "/Result.xml");
            Assert.Equal("2500", Result.SelectSingleNode("/ROOT/SamplesCount").InnerText);
            Assert.Equal("10", Result.SelectSingleNode("/ROOT/Duration").InnerText);
            Assert.Equal("20261210101010000", ESN.GetObjectMeasurementsList1(PatientID, "RU.MOW", ref flCancel));
            Assert.Equal("", ESN.GetObjectMeasurementsList1(PatientID, "RU.SPB", ref flCancel));
            int ObjectID;
            ESN.GetMeasurementObject(MeasurementID, out ObjectID, ref flCancel);
            Assert.Equal(PatientID, ObjectID);

            ESN.SetMeasurementDiagnosys1(MeasurementID, "Sinus rhythm", "Ivanov", "sign", "E1", ref flCancel);
            string Diagnosys;
            ESN.GetMeasurementDiagnosys(MeasurementID, out Diagnosys, ref flCancel);
            Assert.Equal("Sinus rhythm", Diagnosys);
            // Processing the same folder again keeps the ID. Once a diagnosis is set, it reports
            // the measurement as expert-processed.
            Assert.Equal(MeasurementID, ESN.ProcessMeasurementFolder(Folder, out flExpertProcessed, ref flCancel));
            Assert.True(flExpertProcessed);

            var Statistics = new XmlDocument();
            Statistics.LoadXml(ESN.GetMeasurementDatabaseStatistics("<Request><Version>5</Version></Request>", ref flCancel));
            XmlNode Domain = Statistics.SelectSingleNode("/ROOT/Domains/Domain[@Name='RU.MOW.Clinic1']");
            // Other tests may add measurements to this domain, so only a lower bound is checked.
            Assert.True(Convert.ToInt32(Domain.Attributes["Measurements"].Value) >= 1);
            // The statistics feed TDomains, which then know the domain.
            Domains.TDomains.ReformDomainsV1(Statistics.OuterXml);
            Assert.NotNull(Domains.TDomains.GetDomainDescriptor("RU.MOW.Clinic1"));
        }

        [Fact]
        public void ESNServer_PassesTheWorkersErrorsOn() {
            bool flCancel = false;
            // Assert.Throws matches the exact type, so the error must come as a plain Exception.
            var E = Assert.Throws<Exception>(() => Host.Program.DevicesServer.ESNServer.ProcessMeasurementSpecifically(987654, 1, ref flCancel));
            Assert.Contains("measurement is not found", E.Message);
        }
    }
}
