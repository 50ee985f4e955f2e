// Stand-in for the solver's chart-packet library: plain packet classes that Newtonsoft.Json fills.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Melmedex.SolutionMonitoring.ChartPackets
{
    public enum PacketType
    {
        InitialData,
        Data,
        Event
    }

    public enum EventType
    {
        Started,
        Message,
        Done
    }

    public class PacketBase
    {
        public PacketType PacketType { get; set; }

        /// <summary>
        /// Parses a JSON message and returns the packet of its PacketType; bad JSON throws.
        /// </summary>
        public static PacketBase DeserialiseFromJSon(string json)
        {
            var jObject = JObject.Parse(json);
            var packetType = jObject[nameof(PacketType)]?.ToObject<PacketType>()
                ?? throw new FormatException("The message has no PacketType");
            switch (packetType)
            {
                case PacketType.InitialData:
                    return jObject.ToObject<InitialDataPacket>();
                case PacketType.Data:
                    return jObject.ToObject<DataPacket>();
                default:
                    return jObject.ToObject<EventPacket>();
            }
        }
    }

    public class TrackerInstance
    {
        public const string DoublePecisionDataTypeAsString = "Double";

        public int Id { get; set; }
        public string Name { get; set; }
        public string Units { get; set; }
        public string UnitCategory { get; set; }
        public string DataType { get; set; }
    }

    public class DataSetInfo
    {
        public int Id { get; set; }
    }

    public class ChartDataSet
    {
        public string Identifier { get; set; }
        public int PrimaryTrackerId { get; set; }
        public List<DataSetInfo> DataSets { get; set; }
    }

    public class InitialDataPacket : PacketBase
    {
        public int PrimaryTrackerId { get; set; }
        public List<TrackerInstance> TrackerInstances { get; set; }
        public List<ChartDataSet> ChartDataSets { get; set; }
    }

    public class DataPacketPair
    {
        public int Id { get; set; }
        public double Value { get; set; }
    }

    public class DataPacket : PacketBase
    {
        public int Id { get; set; }
        public List<List<DataPacketPair>> Data { get; set; }
    }

    public class EventData
    {
        public EventType EventType { get; set; }
        public int SolverType { get; set; }
        public string Headline { get; set; }
        public string Solver { get; set; }
    }

    public class EventPacket : PacketBase
    {
        public List<EventData> Events { get; set; }

        public bool HasEndOfSimulationEventData() => Events != null && Events.Any(e => e != null && e.EventType == EventType.Done);
    }
}
