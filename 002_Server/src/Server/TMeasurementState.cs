/*
 * Queries the measurement list through TESNServer and converts the reply into expert queue
 * objects. Each method builds a small ROOT document with Version and Type set to
 * Measurements.List, and sends it as a string to ProcessRequest together with the caller's cancel
 * flag. It then parses each child of the reply's Items element. Dospatching_Queue sends Version 2
 * and yields dispatching items. Dispatched_Queue sends Version 1 with the expert's CALLERID and
 * yields measurement processes whose flags come from a numeric State.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Utils;

//-----------------------------------------------------------------------------
namespace EvroVio
{
    public class TMeasurementState
    {
        /// <summary>
        /// Returns an empty list when the reply has no Items element. Every item must carry
        /// StateTimestamp, Source, Domains, Pacient_ID, HolterType and ID, otherwise a
        /// NullReferenceException leaves the method and no partial list is returned.
        /// </summary>
        public static List<ExpertsServer.TExpertDispatchingItem> Dospatching_Queue(TESNServer ESNServer, ref bool flCancel)
        {
            List<ExpertsServer.TExpertDispatchingItem> ExpertDispatchingItems = new List<ExpertsServer.TExpertDispatchingItem>();

            XmlDocument RequestDocument = new XmlDocument();
            RequestDocument.PreserveWhitespace = true;
            RequestDocument.AppendChild(RequestDocument.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
            XmlNode RootNode = RequestDocument.CreateElement("", "ROOT", "");
            //---------------------------------------------------------------------
            XmlNode TempNode = RequestDocument.CreateElement("Version");
            TempNode.InnerText = "2";

            RootNode.AppendChild(TempNode);

            TempNode = RequestDocument.CreateElement("Type");
            TempNode.InnerText = "Measurements.List";

            RootNode.AppendChild(TempNode);
            //---------------------------------------------------------------------
            RequestDocument.AppendChild(RootNode);
            //---------------------------------------------------------------------
            XmlDocument ResponseDocument = new XmlDocument();
            // The reply string must be well-formed XML, otherwise LoadXml throws and the exception
            // propagates to the caller.
            ResponseDocument.LoadXml(ESNServer.ProcessRequest(RequestDocument.OuterXml, ref flCancel));
            //---------------------------------------------------------------------
            RootNode = ResponseDocument.DocumentElement;

            XmlNode ItemsNode = RootNode.SelectSingleNode("Items");
            if (ItemsNode != null)
            {
                int Count = ItemsNode.ChildNodes.Count;
                for (int I = 0; I < Count; I++)
                {
                    XmlNode ItemNode = ItemsNode.ChildNodes[I];

                    ExpertsServer.TExpertDispatchingItem ExpertDispatchingItem = new ExpertsServer.TExpertDispatchingItem();
                    ExpertDispatchingItem.TimeStamp = DateTime.FromOADate(Convert.ToDouble(ItemNode.SelectSingleNode("StateTimestamp").InnerText));
                    // Only the device name and zone are known from the reply, so the device object
                    // itself is left null.
                    ExpertDispatchingItem.MeasurementDevice = null;
                    ExpertDispatchingItem.MeasurementDeviceName = ItemNode.SelectSingleNode("Source").InnerText;
                    ExpertDispatchingItem.MeasurementDeviceZone = ItemNode.SelectSingleNode("Domains").InnerText;
                    ExpertDispatchingItem.ObjectID = int.Parse(ItemNode.SelectSingleNode("Pacient_ID").InnerText);
                    // HolterType is cast straight to the enum, so any integer is accepted even
                    // when no named member matches it.
                    ExpertDispatchingItem.MeasurementType = (TMeasurementType)int.Parse(ItemNode.SelectSingleNode("HolterType").InnerText);
                    ExpertDispatchingItem.MeasurementID = int.Parse(ItemNode.SelectSingleNode("ID").InnerText);

                    ExpertDispatchingItems.Add(ExpertDispatchingItem);
                }
            }

            return ExpertDispatchingItems;
        }
        //---------------------------------------------------------------------
        public static List<ExpertsServer.TExpertMeasurementProcess> Dispatched_Queue(TESNServer ESNServer, string ExpertID, ref bool flCancel)
        {
            // Same request and parsing as Dospatching_Queue, but the CALLERID element narrows the
            // list to one expert, and each item also gets a result record and state flags.
            List<ExpertsServer.TExpertMeasurementProcess> ExpertMeasurementProcesses = new List<ExpertsServer.TExpertMeasurementProcess>();

            XmlDocument RequestDocument = new XmlDocument();
            RequestDocument.PreserveWhitespace = true;
            RequestDocument.AppendChild(RequestDocument.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
            XmlNode RootNode = RequestDocument.CreateElement("", "ROOT", "");
            //---------------------------------------------------------------------
            XmlNode TempNode = RequestDocument.CreateElement("Version");
            TempNode.InnerText = "1";

            RootNode.AppendChild(TempNode);

            TempNode = RequestDocument.CreateElement("Type");
            TempNode.InnerText = "Measurements.List";

            RootNode.AppendChild(TempNode);

            TempNode = RequestDocument.CreateElement("CALLERID");
            TempNode.InnerText = ExpertID;

            RootNode.AppendChild(TempNode);
            //---------------------------------------------------------------------
            RequestDocument.AppendChild(RootNode);
            //---------------------------------------------------------------------
            XmlDocument ResponseDocument = new XmlDocument();
            ResponseDocument.LoadXml(ESNServer.ProcessRequest(RequestDocument.OuterXml, ref flCancel));
            //---------------------------------------------------------------------
            RootNode = ResponseDocument.DocumentElement;

            XmlNode ItemsNode = RootNode.SelectSingleNode("Items");
            if (ItemsNode != null)
            {
                int Count = ItemsNode.ChildNodes.Count;
                for (int I = 0; I < Count; I++)
                {
                    XmlNode ItemNode = ItemsNode.ChildNodes[I];

                    ExpertsServer.TExpertMeasurementProcess ExpertMeasurementProcess = new ExpertsServer.TExpertMeasurementProcess();
                    ExpertMeasurementProcess.TimeStamp = DateTime.FromOADate(Convert.ToDouble(ItemNode.SelectSingleNode("StateTimestamp").InnerText));
                    ExpertMeasurementProcess.SenderID = null;
                    ExpertMeasurementProcess.SenderName = ItemNode.SelectSingleNode("Source").InnerText;
                    ExpertMeasurementProcess.SenderZone = ItemNode.SelectSingleNode("Domains").InnerText;
                    ExpertMeasurementProcess.ObjectID = int.Parse(ItemNode.SelectSingleNode("Pacient_ID").InnerText);
                    ExpertMeasurementProcess.MeasurementType = (TMeasurementType)int.Parse(ItemNode.SelectSingleNode("HolterType").InnerText);
                    ExpertMeasurementProcess.MeasurementID = int.Parse(ItemNode.SelectSingleNode("ID").InnerText);
                    // The process ID is taken to be the measurement ID, so the two always match.
                    ExpertMeasurementProcess.ID = ExpertMeasurementProcess.MeasurementID;
                    ExpertMeasurementProcess.ProcessResult = new ExpertsServer.TMeasurementProcessResult();
                    // Starts as NotProcessed with all flags at their defaults, and the State
                    // switch below may change this.
                    ExpertMeasurementProcess.ProcessResult.Code = ExpertsServer.TMeasurementProcessResultCode.NotProcessed;

                    int State = int.Parse(ItemNode.SelectSingleNode("State").InnerText);
                    // State 3 sets flStarted, 4 sets flProcessing, and 5 sets flFinished with a
                    // Succeeded result. Each case sets only its own flag, so State 5 leaves
                    // flStarted false, and any other value keeps the NotProcessed defaults.
                    switch (State)
                    {
                        case 3:
                            ExpertMeasurementProcess.flStarted = true;
                            break;

                        case 4:
                            ExpertMeasurementProcess.flProcessing = true;
                            break;

                        case 5:
                            ExpertMeasurementProcess.ProcessResult.Code = ExpertsServer.TMeasurementProcessResultCode.Succeeded;
                            ExpertMeasurementProcess.flFinished = true;
                            break;
                    }

                    ExpertMeasurementProcesses.Add(ExpertMeasurementProcess);
                }
            }

            return ExpertMeasurementProcesses;
        }
        //---------------------------------------------------------------------
    }
    //-----------------------------------------------------------------------------
}
