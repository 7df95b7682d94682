/*
 * Turns recorded ECG measurements into events for a plugin. Each event is a UTF-8 XML descriptor
 * plus an optional binary payload, passed to the virtual DoOnEvent, which the base class ignores
 * and a subclass overrides. A static Initialize reads the plugin type from an ini file and stores
 * the matching subclass instance in Instance. DoOnMeasurement dispatches by measurement type: a
 * standard recording becomes one Measurement.Add event carrying raw sample bytes. A Holter
 * recording is decoded from packed nibble blocks and sent as a Create, one AddPortion per block,
 * and a Close. The result methods send a Measurement.Result event with either a processed result
 * file or bytes supplied by the caller.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Xml;
using System.Drawing;

namespace EvroVio
{
    /// <summary>
    /// Base class for plugins; the only concrete type it creates is TTalveRioPlugin, and all events
    /// are built and handed to DoOnEvent synchronously on the calling thread.
    /// </summary>
    class TPlugin
    {
        //---------------------------------------------------------------------------
        #region Constant

        public const String TypeID = "Plugin";

        #endregion
        //===========================================================================
        //===========================================================================
        //===========================================================================
        #region Server Part.

        //---------------------------------------------------------------------------

        protected TPluginConfiguration Configuration;

        /// <summary>
        /// Maps the configured TypeID to a plugin object. Only the exact, case-sensitive string
        /// "Plugin.TalveRio" yields an instance; any other value, including the empty default,
        /// returns null.
        /// </summary>
        public static TPlugin GetInstance(TPluginConfiguration Configuration)
        {
            if (Configuration.TypeID.Equals("Plugin.TalveRio"))
                return new TTalveRioPlugin(Configuration);
            else
                return null;
        }

        /// <summary>
        /// Shared plugin set by Initialize; it stays null until then, and also when the configured
        /// type is unknown, so callers need a null check before use.
        /// </summary>
        public static TPlugin Instance = null;

        public static void Initialize()
        {
            // The constructor loads Plugin.ini itself, so the configuration is read fresh on each
            // Initialize call.
            TPluginConfiguration C = new TPluginConfiguration();
            Instance = GetInstance(C);
        }

        /// <summary>
        /// Does nothing and leaves Instance as it is.
        /// </summary>
        public static void Finalize()
        {
        }
        //---------------------------------------------------------------------------

        public TPlugin(TPluginConfiguration pConfiguration)
        {
            // Kept for subclasses; the code in this class never reads it after storing it.
            Configuration = pConfiguration;
        }

        /// <summary>
        /// Virtual so a subclass can report its own id; the base returns an empty string.
        /// </summary>
        public virtual String GetTypeID()
        {
            return "";
        }

        /// <summary>
        /// Receives every event this class builds: Descriptor is the XML header, and Data is the
        /// binary payload, or null for the Holter Create and Close events. The base version
        /// discards both, so nothing leaves the plugin without an override.
        /// </summary>
        protected virtual void DoOnEvent(byte[] Descriptor, byte[] Data)
        {
        }

        /// <summary>
        /// Sends a standard recording as one Measurement.Add event. The measurement data file holds
        /// an Int16 channel count, then per channel a BinaryReader string name, an Int32 range, an
        /// Int32 zero level and a Boolean enabled flag. The headers go into the XML descriptor and
        /// all bytes after them become the Data payload.
        /// </summary>
        private void DoOnStandardMeasurement(TObjectMeasurement Measurement)
        {
            byte[] Descriptor;
            byte[] Data;

            // The XML goes into a memory stream as UTF-8 without a byte-order mark, so Descriptor
            // starts directly with the XML declaration.
            using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
            using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
            {
                XmlWriter.WriteStartDocument();
                XmlWriter.WriteStartElement("ROOT");
                XmlWriter.WriteStartElement("TypeID");
                XmlWriter.WriteString("Measurement.Add");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Measurement");
                XmlWriter.WriteStartElement("TypeID");
                XmlWriter.WriteString("Measurement.M12.Leads");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("ID");
                XmlWriter.WriteString(Measurement.ID);
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Timestamp");
                // Timestamp is filled from MTID, not from a date field.
                XmlWriter.WriteString(Measurement.MTID);
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Object");
                XmlWriter.WriteStartElement("ID");
                XmlWriter.WriteString(Measurement.Object_ID);
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Name");
                XmlWriter.WriteString(Measurement.Object_Name);
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("BirthDate");
                XmlWriter.WriteString(Measurement.Object_BirthDate);
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Gender");
                XmlWriter.WriteString(Measurement.Object_Gender);
                XmlWriter.WriteEndElement();
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Channels");
                // Channel headers are written as XML while the file is read, so the Channels
                // element has to be open before the file loop starts.
                short ChannelsCount;
                // Opened read-only; a missing file throws here, before any event is raised.
                using (FileStream fs = new FileStream(Measurement.MeasurementData_GetFileName(), FileMode.Open, FileAccess.Read))
                {
                    // The file length is taken first so the payload size can be computed once the
                    // variable-length headers have been consumed.
                    long Size = fs.Length;
                    using(BinaryReader br = new BinaryReader(fs))
                    {
                        // A count of zero or below skips the loop and makes the whole rest of the
                        // file Data.
                        ChannelsCount = br.ReadInt16();
                        for(int i = 0; i <= ChannelsCount - 1;i++)
                        {
	                        // ReadString expects a length-prefixed string, as written by
	                        // BinaryWriter.Write(string).
	                        String Name = br.ReadString();
                            int Range = br.ReadInt32();
                            int ZeroLevel = br.ReadInt32();
                            Boolean Enabled = br.ReadBoolean();
                            
                            // Each channel gets its own element named by index (C0, C1 and so on)
                            // holding Name, Range, ZeroLevel and Enabled as text, with Enabled
                            // written as "1" or "0".
                            XmlWriter.WriteStartElement("C"+i.ToString());
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString(Name);
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString(Range.ToString());
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString(ZeroLevel.ToString());
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString(Enabled ? "1" : "0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                        }
                        
                        // fs.Position marks where the headers end; for example, a 1000-byte file
                        // whose headers end at byte 40 gives a 960-byte Data array.
                        int DataPosition = (int)fs.Position;
                        int DataSize = (int)(Size - DataPosition);

                        // Data holds everything after the headers unchanged; the sample bytes are
                        // not decoded on this path.
                        Data = new byte[DataSize];
                        br.Read(Data, 0, DataSize);
                    }
                }
                // Channels is closed only after the file has been fully read and closed.
                XmlWriter.WriteEndElement();
                // For standard recordings Duration is the fixed text "10" and is not derived from
                // the data.
                XmlWriter.WriteStartElement("Duration");
                XmlWriter.WriteString("10");
                XmlWriter.WriteEndElement();
                
                XmlWriter.WriteEndElement();
                // Close completes the still-open ROOT element and flushes the writer's buffer into
                // Stream. ToArray still works on the closed MemoryStream; without Close the array
                // could come out cut short.
                XmlWriter.Close();

                Descriptor = Stream.ToArray();
            }
            // Raised once, after both the file and the XML writer are done.
            DoOnEvent(Descriptor, Data);
        }


        /// <summary>
        /// Magnitude table for the compact Holter layout, indexed by a 4-bit nibble (0 to 15) when
        /// that sample's scale flag is set; without the flag the nibble itself is the magnitude.
        /// </summary>
        private static int[] DoOnHolterMeasurement_DecodeTable = new int[] { 18, 21, 24, 28, 33, 39, 46, 54, 63, 73, 84, 96, 109, 123, 139, 160 };
        /// <summary>
        /// Eight-entry tables for the older Holter layout, indexed by the low 3 bits of a nibble
        /// when the scale flag is set. The first is used when FreqMult is 1, the HF one for any
        /// other FreqMult.
        /// </summary>
        private static int[] DoOnHolterMeasurement_LastDecodeTable = new int[] { 10, 13, 18, 24, 33, 43, 56, 70 };
        private static int[] DoOnHolterMeasurement_LastDecodeTableHF = new int[] { 10, 13, 20, 30, 50, 80, 130, 200 };

        /// <summary>
        /// Streams a Holter recording as a series of events. First comes a Measurement.Create
        /// descriptor with sample rate, channel names and duration. Then one Measurement.AddPortion
        /// event is sent per whole block of the data file, carrying the decoded samples, and a
        /// Measurement.Close ends the series. Lead count and frequency multiplier come from
        /// Pacient.dta, and whether an "N" data file exists decides between the 3-byte and 5-byte
        /// group layouts.
        /// </summary>
        private void DoOnHolterMeasurement(TObjectMeasurement Measurement)
        {
            // Pacient.dta in the measurement folder is read as an ini file; its COMMON section
            // supplies the values that shape the whole decode.
            Utils.IniFile IniFile = new Utils.IniFile(Measurement.MeasurementFolder + "/Pacient.dta");
            // FreqMult scales the block size and selects the data file, the sample rate and the
            // decode table; 1 takes the base paths, and any other value takes the HI2 paths.
            int LeadsCount = Convert.ToInt32(IniFile.IniReadValue("COMMON", "LeadsCount"));
            int FreqMult = Convert.ToInt32(IniFile.IniReadValue("COMMON", "FreqMult"));
            int ChannelsCount;
            // For 12 leads the file holds 8 stored channels. Other counts are used directly as the
            // channel count, but only 3, 4 and 8 get channel entries in the descriptor below.
            switch (LeadsCount)
            {
                case 12: // 12 Leads (already computed and stored in the file).
                    ChannelsCount = 8;
                    break;
                default:
                    ChannelsCount = LeadsCount;
                    break;
            }
            // True selects the compact layout, where each 3 bytes hold 4 samples. False selects
            // the older layout, where 5 bytes hold 8 samples.
            bool OptimizationMode = true;

            String FilePath;
            // The N file is preferred; only when it is missing does the code fall back to the
            // older file and its layout.
            if (FreqMult == 1)
            {
                FilePath = Measurement.MeasurementFolder + "/TMHN.dta";
                if (!Utils.File.Exists(FilePath))
                {
                    FilePath = Measurement.MeasurementFolder + "/TMH.dta";
                    OptimizationMode = false;
                }
            }
            else
            {
                FilePath = Measurement.MeasurementFolder + "/TMH_HI2N.dta";
                if(!Utils.File.Exists(FilePath))
                {
                    FilePath = Measurement.MeasurementFolder + "/TMH_HI2.dta";
                    OptimizationMode = false;
                }
            }

            using(FileStream fs = File.OpenRead(FilePath))
            {
                // Bytes per channel in one block. With FreqMult 1 the compact layout gives 5625
                // bytes, which is 1875 groups of 4, or 7500 samples per channel. The older layout
                // gives 3750 bytes, which is 750 groups of 8, or 6000 samples.
                int BlockSize = (OptimizationMode ? 5625 : 3750) * FreqMult; //Blocksize in bytes
                // Channels are stored one after another inside a block, each taking BlockSize
                // bytes, so one block covers all channels for the same stretch of samples.
                int BlockSizeChannels = BlockSize * ChannelsCount;
                // Integer division, so a trailing partial block is neither counted in Duration nor
                // read.
                int BlockCount = (int)(fs.Length / BlockSizeChannels);

                byte[] Descriptor;

                using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
                using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
                {
                    XmlWriter.WriteStartDocument();
                    XmlWriter.WriteStartElement("ROOT");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Create");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Measurement");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Holter.Channels");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("ID");
                    XmlWriter.WriteString(Measurement.ID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Timestamp");
                    XmlWriter.WriteString(Measurement.MTID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Object");
                    XmlWriter.WriteStartElement("ID");
                    XmlWriter.WriteString(Measurement.Object_ID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Name");
                    XmlWriter.WriteString(Measurement.Object_Name);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("BirthDate");
                    XmlWriter.WriteString(Measurement.Object_BirthDate);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Gender");
                    XmlWriter.WriteString(Measurement.Object_Gender);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("SampleRate");
                    // With FreqMult 1, 7500 samples at 250 and 6000 samples at 200 each give 30
                    // per block, which is the factor used for Duration below.
                    if (OptimizationMode)
                    {
                        if (FreqMult == 1)
                            XmlWriter.WriteString("250");
                        else
                            XmlWriter.WriteString("1000");
                    }
                    else
                    {
                        if (FreqMult == 1)
                            XmlWriter.WriteString("200");
                        else
                            XmlWriter.WriteString("800");
                    }
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Channels");
                    // Channel names, ranges and zero levels are fixed per channel count rather
                    // than read from the data; for any count other than 3, 4 or 8 the Channels
                    // element stays empty.
                    switch (ChannelsCount)
                    {
                        case 3: // 3 Leads are recorded.
                            XmlWriter.WriteStartElement("C0");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("I");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C1");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("II");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C2");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("III");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();
                            break;
                        case 4: // 4 Leads are recorded.
                            XmlWriter.WriteStartElement("C0");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("I");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C1");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("V2");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C2");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("V5");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C3");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("AVF");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();
                            break;
                        // The 8 stored channels of a 12-lead recording are named I, II, III and C1
                        // to C6.
                        case 8: // 12 Leads is recorded but stored and uploaded in 8 leads mode.
                            XmlWriter.WriteStartElement("C0");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("I");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C1");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("II");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C2");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("III");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C3");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("C1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C4");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("C2");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C5");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("C3");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C6");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("C4");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();

                            XmlWriter.WriteStartElement("C7");
                            XmlWriter.WriteStartElement("Name");
                            XmlWriter.WriteString("C5");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Range");
                            XmlWriter.WriteString("1000");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("ZeroLevel");
                            XmlWriter.WriteString("0");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteStartElement("Enabled");
                            XmlWriter.WriteString("1");
                            XmlWriter.WriteEndElement();
                            XmlWriter.WriteEndElement();
                            break;
                    }
                    XmlWriter.WriteEndElement();

                    // Each whole block counts as 30; for example, a file holding 120 whole blocks
                    // gives Duration 3600.
                    int Duration = 30*BlockCount;
                    XmlWriter.WriteStartElement("Duration");
                    XmlWriter.WriteString(Duration.ToString());
                    XmlWriter.WriteEndElement();

                    XmlWriter.WriteEndElement();
                    XmlWriter.Close();

                    Descriptor = Stream.ToArray();
                }
                // The Create event carries no payload and is raised before any AddPortion event,
                // which refers to the measurement only by its ID.
                DoOnEvent(Descriptor, null);

                // This descriptor holds only the measurement type and ID; it is built once and
                // reused for every block event.
                using(System.IO.MemoryStream Stream = new System.IO.MemoryStream())
                using(System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
                {
                    XmlWriter.WriteStartDocument();
                    XmlWriter.WriteStartElement("ROOT");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.AddPortion");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Measurement");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Holter.Channels");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("ID");
                    XmlWriter.WriteString(Measurement.ID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.Close();

                    Descriptor = Stream.ToArray();
                }

                // Both branches read one block at a time and decode each channel's section into
                // signed 16-bit samples. They interleave the samples so that Data holds sample 0
                // for every channel, then sample 1 for every channel, and so on.
                if (OptimizationMode)
                {
                    int[] LeadSignals = new int[ChannelsCount];
                    byte[] BlockData = new byte[BlockSizeChannels];

                    // Each 3-byte group is a flags byte followed by two bytes holding four
                    // nibbles.
                    int SamplesPerPortion = BlockSize / 3;

                    // Four samples per group at two bytes each; for 3 channels and FreqMult 1 that
                    // is 3 × 1875 × 4 × 2 = 45000 bytes. The same array is refilled for every
                    // block, so DoOnEvent gets the same object with new contents each time.
                    byte[] Data = new byte[ChannelsCount * SamplesPerPortion * 4 * sizeof(short)];
                    int[] NibbleData = new int[4];

                    for (int l = 0; l < BlockCount; l++)
                    {
                        // Reads the next whole block for all channels into BlockData.
                        fs.Read(BlockData, 0, BlockData.Length);

                        int DataPosition = 0;

                        for (int n = 0; n < SamplesPerPortion; n++)
                        {
                            for (int ch = 0; ch < ChannelsCount; ch++)
                            {
                                // Channel ch's section starts at ch * BlockSize, and group n lies
                                // 3 bytes further in per step; for example, ch 1 and n 10 with
                                // FreqMult 1 give 5625 + 30 = 5655.
                                int BlockDataPosition = ch * BlockSize + n * 3;
                                byte Flags = BlockData[BlockDataPosition++];
                                byte NData0 = BlockData[BlockDataPosition++];
                                byte NData1 = BlockData[BlockDataPosition++];

                                // Nibbles are taken high half first, so the sample order within a
                                // group is NData0 high, NData0 low, NData1 high, NData1 low.
                                NibbleData[0] = (NData0>>4) & 0x0F;
                                NibbleData[1] = NData0 & 0x0F;
                                NibbleData[2] = (NData1>>4) & 0x0F;
                                NibbleData[3] = NData1 & 0x0F;

                                // In Flags, bits 0x80 down to 0x10 are the scale flags and bits
                                // 0x08 down to 0x01 are the sign flags for samples 0 to 3. For
                                // example, Flags 0x48 makes sample 0 negative and unscaled, and
                                // sample 1 positive and looked up in the table.
                                int SignFlag = 0x08;
                                int ScaleFlag = 0x80;
                                for (int s = 0; s < 4; s++)
                                {
                                    bool Sign = (Flags & SignFlag) != 0;
                                    SignFlag >>= 1;
                                    bool SampleScale = (Flags & ScaleFlag) != 0;
                                    ScaleFlag >>= 1;

                                    // Value is the table entry or the raw nibble, negated when the
                                    // sign flag is set; for example, nibble 6 with no flags gives
                                    // 6, and with only its sign flag gives -6.
                                    int Value = ((SampleScale) ? DoOnHolterMeasurement_DecodeTable[NibbleData[s]] : NibbleData[s]) * ((Sign) ? -1 : 1);

                                    LeadSignals[ch] += Value;

                                    short S = (short)Value;
                                    // Byte offset of sample (DataPosition + s) for channel ch in
                                    // the interleaved buffer; for example, 3 channels,
                                    // DataPosition 4, s 2 and ch 1 give ((6 × 3) + 1) × 2 = 38.
                                    int DataPositionX = ((DataPosition + s) * ChannelsCount + ch) * sizeof(short);
                                    // Stored little-endian: low byte first, then high byte.
                                    Data[DataPositionX++] = (byte)S;
                                    Data[DataPositionX++] = (byte)(S >> 8);
                                }
                            }
                            // DataPosition counts the samples per channel already written in this
                            // block, advancing by the 4 samples of each group.
                            DataPosition += 4;
                        }
                        // One AddPortion event per block, each carrying the same descriptor.
                        DoOnEvent(Descriptor, Data);
                    }

                }
                else
                {
                    int[] LeadSignals = new int[ChannelsCount];
                    byte[] BlockData = new byte[BlockSizeChannels];

                    // Each 5-byte group is a flags byte followed by four bytes holding eight
                    // nibbles.
                    int SamplesPerPortion = BlockSize / 5;

                    // Eight samples per group at two bytes each; for 3 channels and FreqMult 1
                    // that is 3 × 750 × 8 × 2 = 36000 bytes.
                    byte[] Data = new byte[ChannelsCount * SamplesPerPortion * 8 * sizeof(short)];
                    int[] NibbleData = new int[8];

                    for (int l = 0; l < BlockCount; l++)
                    {
                        fs.Read(BlockData, 0, BlockData.Length);

                        int DataPosition = 0;

                        for (int n = 0; n < SamplesPerPortion; n++)
                        {
                            for (int ch = 0; ch < ChannelsCount; ch++)
                            {
                                // Same addressing as the compact branch but with a 5-byte stride;
                                // for example, ch 2 and n 4 with FreqMult 1 give 7500 + 20 = 7520.
                                int BlockDataPosition = ch*BlockSize + n*5;
                                byte Flags = BlockData[BlockDataPosition++];
                                byte NData0 = BlockData[BlockDataPosition++];
                                byte NData1 = BlockData[BlockDataPosition++];
                                byte NData2 = BlockData[BlockDataPosition++];
                                byte NData3 = BlockData[BlockDataPosition++];

                                NibbleData[0] = (NData0 >> 4) & 0x0F;
                                NibbleData[1] = NData0 & 0x0F;
                                NibbleData[2] = (NData1 >> 4) & 0x0F;
                                NibbleData[3] = NData1 & 0x0F;
                                NibbleData[4] = (NData2 >> 4) & 0x0F;
                                NibbleData[5] = NData2 & 0x0F;
                                NibbleData[6] = (NData3 >> 4) & 0x0F;
                                NibbleData[7] = NData3 & 0x0F;

                                // Here bit s of Flags, from 0x01 up to 0x80, is the scale flag for
                                // sample s, and the sign sits in bit 0x08 of each nibble instead
                                // of in Flags.
                                int Flag = 0x01;
                                for (int s = 0; s < 8; s++)
                                {
                                    bool SampleScale = (Flags & Flag) != 0;
                                    Flag <<= 1;
                                    // The low 3 bits, 0 to 7, are the magnitude and fit the
                                    // eight-entry tables; for example, nibble 0xB is negative with
                                    // magnitude index 3.
                                    bool Sign = (NibbleData[s] & 0x08) != 0;
                                    NibbleData[s] &= 0x07;

                                    // Scaled samples use LastDecodeTable when FreqMult is 1 and
                                    // LastDecodeTableHF otherwise; unscaled samples use the 3-bit
                                    // value directly, so they lie between -7 and 7.
                                    int Value = ((SampleScale) ? ((FreqMult == 1) ? DoOnHolterMeasurement_LastDecodeTable[NibbleData[s]] : DoOnHolterMeasurement_LastDecodeTableHF[NibbleData[s]]) : NibbleData[s]) * ((Sign) ? -1 : 1);

                                    LeadSignals[ch] += Value;

                                    short S = (short)Value;
                                    // Same interleaved layout as the compact branch, with
                                    // DataPosition advancing by 8 per group.
                                    int DataPositionX = ((DataPosition + s) * ChannelsCount + ch) * sizeof(short);
                                    Data[DataPositionX++] = (byte)S;
                                    Data[DataPositionX++] = (byte)(S >> 8);
                                }
                            }

                            DataPosition += 8;
                        }
                        DoOnEvent(Descriptor, Data);
                    }
                }
                // Closing event after the last block, again holding only the measurement type and
                // ID.
                using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
                using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
                {
                    XmlWriter.WriteStartDocument();
                    XmlWriter.WriteStartElement("ROOT");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Close");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Measurement");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Holter.Channels");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("ID");
                    XmlWriter.WriteString(Measurement.ID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.Close();

                    Descriptor = Stream.ToArray();
                }
                // Raised inside the using block for fs, so the data file stays open until Close
                // has been sent.
                DoOnEvent(Descriptor, null);

            }


        }

        /// <summary>
        /// Only the Standard and Holter types produce events; any other type returns without doing
        /// anything.
        /// </summary>
        public void DoOnMeasurement(TObjectMeasurement Measurement)
        {
            switch (Measurement.Type)
            {
                case TMeasurementType.Standard:
                    DoOnStandardMeasurement(Measurement);
                    break;
                case TMeasurementType.Holter:
                    DoOnHolterMeasurement(Measurement);
                    break;
            }
        }

        //---------------------------------------------------------------------------

        public void DoOnStandardMeasurementResult(TObjectMeasurement Measurement)
        {
            // The processed result file sits in the measurement folder under a shared default
            // name; when it does not exist no event is raised.
            String FilePath = Measurement.MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName;
            if (Utils.File.Exists(FilePath))
            {
                byte[] Descriptor;
                byte[] Data;

                using (FileStream Stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    // The whole file is loaded into one array and sent unchanged as the payload.
                    Data = new byte[Stream.Length];
                    Stream.Read(Data, 0, Data.Length);
                }

                using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
                using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
                {
                    XmlWriter.WriteStartDocument();
                    XmlWriter.WriteStartElement("ROOT");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Result");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Measurement");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.M12");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("ID");
                    XmlWriter.WriteString(Measurement.ID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.Close();

                    Descriptor = Stream.ToArray();
                }
                // Sent with type Measurement.M12, unlike the Measurement.M12.Leads type used for
                // the raw data.
                DoOnEvent(Descriptor, Data);
            }
        }

        /// <summary>
        /// Sends a result the caller already holds in memory. It uses the same descriptor shape as
        /// the file-based standard result, with the integer ID turned into text.
        /// </summary>
        public void DoOnStandardMeasurementExpertResult(int MeasurementID, byte[] Result)
        {
            byte[] Descriptor;

            using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
            using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
            {
                XmlWriter.WriteStartDocument();
                XmlWriter.WriteStartElement("ROOT");
                XmlWriter.WriteStartElement("TypeID");
                XmlWriter.WriteString("Measurement.Result");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Measurement");
                XmlWriter.WriteStartElement("TypeID");
                XmlWriter.WriteString("Measurement.M12");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("ID");
                XmlWriter.WriteString(MeasurementID.ToString());
                XmlWriter.WriteEndElement();
                XmlWriter.WriteEndElement();
                XmlWriter.WriteEndElement();
                XmlWriter.Close();

                Descriptor = Stream.ToArray();
            }
            // The caller's array is passed through as given.
            DoOnEvent(Descriptor, Result);
        }
        
        //---------------------------------------------------------------------------

        public void DoOnHolterMeasurementResult(TObjectMeasurement Measurement)
        {
            // Same as the standard result path except that the descriptor type is
            // Measurement.Holter; a missing file sends nothing.
            String FilePath = Measurement.MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName;
            if (Utils.File.Exists(FilePath))
            {
                byte[] Descriptor;
                byte[] Data;

                using (FileStream Stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    Data = new byte[Stream.Length];
                    Stream.Read(Data, 0, Data.Length);
                }

                using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
                using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
                {
                    XmlWriter.WriteStartDocument();
                    XmlWriter.WriteStartElement("ROOT");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Result");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("Measurement");
                    XmlWriter.WriteStartElement("TypeID");
                    XmlWriter.WriteString("Measurement.Holter");
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteStartElement("ID");
                    XmlWriter.WriteString(Measurement.ID);
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.WriteEndElement();
                    XmlWriter.Close();

                    Descriptor = Stream.ToArray();
                }
                DoOnEvent(Descriptor, Data);
            }
        }

        /// <summary>
        /// In-memory counterpart of DoOnHolterMeasurementResult, taking an integer ID.
        /// </summary>
        public void DoOnHolterMeasurementExpertResult(int MeasurementID, byte[] Result)
        {
            byte[] Descriptor;

            using (System.IO.MemoryStream Stream = new System.IO.MemoryStream())
            using (System.Xml.XmlTextWriter XmlWriter = new System.Xml.XmlTextWriter(Stream, new System.Text.UTF8Encoding(false)))
            {
                XmlWriter.WriteStartDocument();
                XmlWriter.WriteStartElement("ROOT");
                XmlWriter.WriteStartElement("TypeID");
                XmlWriter.WriteString("Measurement.Result");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("Measurement");
                XmlWriter.WriteStartElement("TypeID");
                XmlWriter.WriteString("Measurement.Holter");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteStartElement("ID");
                XmlWriter.WriteString(MeasurementID.ToString());
                XmlWriter.WriteEndElement();
                XmlWriter.WriteEndElement();
                XmlWriter.WriteEndElement();
                XmlWriter.Close();

                Descriptor = Stream.ToArray();
            }
            DoOnEvent(Descriptor, Result);
        }

        //---------------------------------------------------------------------------

        public void DoOnMeasurementResult(TObjectMeasurement Measurement)
        {
            // Same dispatch as DoOnMeasurement but for processed results; other types are ignored.
            switch (Measurement.Type)
            {
                case TMeasurementType.Standard:
                    DoOnStandardMeasurementResult(Measurement);
                    break;
                case TMeasurementType.Holter:
                    DoOnHolterMeasurementResult(Measurement);
                    break;
            }
        }

        //---------------------------------------------------------------------------

        public class TPluginConfiguration
        {
            //-----------------------------------------------------------------------

            public String TypeID = "";

            //-----------------------------------------------------------------------

            public TPluginConfiguration()
            {
                // Loading in the constructor means each new configuration reflects the file as it
                // is at that moment.
                Load();
            }

            public void Load()
            {
                // The ini file is looked up in a CFG folder beside the executable's own folder; if
                // it is missing, TypeID stays empty and GetInstance returns null.
                String FileName = Path.GetDirectoryName(Application.ExecutablePath) + "/../CFG/Plugin.ini";
                if (Utils.File.Exists(FileName))
                {
                    Utils.IniFile Config = new Utils.IniFile(FileName);
                    // TypeID comes from the key TypeID in section START.
                    TypeID = Config.IniReadValue("START", "TypeID");
                }
            }
            //-----------------------------------------------------------------------
        }

        #endregion
        //===========================================================================
    }
}
