// Stand-in for the FIT SDK's Dynastream.Fit: only what CFitFileWrite calls. It writes real FIT
// files as ../../../shared/FIT.md lays them out: 14-byte header, definition and data messages,
// CRC-16/ARC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dynastream.Fit
{
    /// <summary>
    /// The real FIT SDK's DateTime also converts to and from System.DateTime. This stub only keeps
    /// the raw seconds.
    /// </summary>
    public enum File : byte { Activity = 4 }
    public enum Sport : byte { Generic = 0 }
    public enum Event : byte { Activity = 26 }
    public enum EventType : byte { Stop = 1 }

    /// <summary>Seconds since 1989-12-31 00:00:00 UTC.</summary>
    public class DateTime
    {
        readonly uint timeStamp;

        public DateTime(uint timeStamp)
        {
            this.timeStamp = timeStamp;
        }

        public uint GetTimeStamp()
        {
            return timeStamp;
        }
    }

    /// <summary>A message: its global number and the fields set on it, in the order first set.</summary>
    public class Mesg
    {
        const byte Enum = 0x00;
        const byte UInt16 = 0x84;
        const byte UInt32 = 0x86;
        protected const byte UInt32z = 0x8C;

        internal readonly ushort Num;
        internal readonly List<KeyValuePair<byte, byte>> Fields = new List<KeyValuePair<byte, byte>>();
        internal readonly Dictionary<byte, uint> Values = new Dictionary<byte, uint>();

        protected Mesg(ushort num)
        {
            Num = num;
        }

        internal static int Size(byte baseType)
        {
            return baseType == Enum ? 1 : baseType == UInt16 ? 2 : 4;
        }

        protected void Set(byte field, byte baseType, double value)
        {
            if (!Values.ContainsKey(field))
            {
                Fields.Add(new KeyValuePair<byte, byte>(field, baseType));
            }
            Values[field] = (uint)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        protected void SetEnum(byte field, byte value) { Set(field, Enum, value); }
        protected void SetUInt16(byte field, double value) { Set(field, UInt16, value); }
        protected void SetTime(byte field, DateTime value) { Set(field, UInt32, value.GetTimeStamp()); }
        protected void SetUInt32(byte field, double value) { Set(field, UInt32, value); }
    }

    public class FileIdMesg : Mesg
    {
        public FileIdMesg() : base(0) { }
        public void SetType(File type) { SetEnum(0, (byte)type); }
        public void SetManufacturer(ushort manufacturer) { SetUInt16(1, manufacturer); }
        public void SetProduct(ushort product) { SetUInt16(2, product); }
        public void SetSerialNumber(uint serialNumber) { Set(3, UInt32z, serialNumber); }
        public void SetTimeCreated(DateTime timeCreated) { SetTime(4, timeCreated); }
    }

    public class SessionMesg : Mesg
    {
        public SessionMesg() : base(18) { }
        public void SetTimestamp(DateTime timestamp) { SetTime(253, timestamp); }
        public void SetStartTime(DateTime startTime) { SetTime(2, startTime); }
        public void SetTotalElapsedTime(float seconds) { SetUInt32(7, seconds * 1000.0); }
    }

    public class LapMesg : Mesg
    {
        public LapMesg() : base(19) { }
        public void SetMessageIndex(ushort messageIndex) { SetUInt16(254, messageIndex); }
        public void SetTimestamp(DateTime timestamp) { SetTime(253, timestamp); }
        public void SetStartTime(DateTime startTime) { SetTime(2, startTime); }
        public void SetTotalElapsedTime(float seconds) { SetUInt32(7, seconds * 1000.0); }
        public void SetSport(Sport sport) { SetEnum(25, (byte)sport); }
    }

    public class RecordMesg : Mesg
    {
        public RecordMesg() : base(20) { }
        public void SetTimestamp(DateTime timestamp) { SetTime(253, timestamp); }
        public void SetTotalHemoglobinConc(float gramsPerDeciliter) { SetUInt16(54, gramsPerDeciliter * 100.0); }
        public void SetSaturatedHemoglobinPercent(float percent) { SetUInt16(57, percent * 10.0); }
    }

    public class EventMesg : Mesg
    {
        /// <summary>
        /// This EventMesg has no setters, so it can only be written with no fields. The SDK's
        /// EventMesg has setters for its fields, such as event and event type.
        /// </summary>
        public EventMesg() : base(21) { }
    }

    public class ActivityMesg : Mesg
    {
        public ActivityMesg() : base(34) { }
        public void SetTimestamp(DateTime timestamp) { SetTime(253, timestamp); }
        public void SetNumSessions(ushort numSessions) { SetUInt16(1, numSessions); }
        public void SetEvent(Event fitEvent) { SetEnum(3, (byte)fitEvent); }
        public void SetEventType(EventType eventType) { SetEnum(4, (byte)eventType); }
    }

    /// <summary>
    /// Collects the messages as local message type 0, with a new definition whenever the layout
    /// changes; Close writes the header, the messages and the CRC, and leaves the stream open.
    /// </summary>
    public class Encode
    {
        Stream fitStream;
        readonly MemoryStream records = new MemoryStream();
        byte[] lastDefinition = new byte[0];

        /// <summary>
        /// This stub only keeps the stream and writes nothing until Close. The SDK's Encode.Open
        /// writes the file header at once.
        /// </summary>
        public void Open(Stream stream)
        {
            fitStream = stream;
        }

        public void Write(Mesg mesg)
        {
            var definition = new List<byte> { 0x40, 0, 0, (byte)mesg.Num, (byte)(mesg.Num >> 8), (byte)mesg.Fields.Count };
            var data = new List<byte> { 0x00 };
            foreach (var field in mesg.Fields)
            {
                int size = Mesg.Size(field.Value);
                definition.AddRange(new[] { field.Key, (byte)size, field.Value });
                data.AddRange(BitConverter.GetBytes(mesg.Values[field.Key]).Take(size));
            }
            if (!definition.SequenceEqual(lastDefinition))
            {
                lastDefinition = definition.ToArray();
                records.Write(lastDefinition, 0, lastDefinition.Length);
            }
            records.Write(data.ToArray(), 0, data.Count);
        }

        public void Close()
        {
            var file = new List<byte> { 14, 0x10, 100, 0 };
            file.AddRange(BitConverter.GetBytes((uint)records.Length));
            file.AddRange(new[] { (byte)'.', (byte)'F', (byte)'I', (byte)'T' });
            file.AddRange(BitConverter.GetBytes(Crc(file)));
            file.AddRange(records.ToArray());
            file.AddRange(BitConverter.GetBytes(Crc(file)));
            fitStream.Write(file.ToArray(), 0, file.Count);
            fitStream.Flush();
        }

        /// <summary>CRC-16/ARC: start 0, reflected polynomial 0xA001, no final XOR.</summary>
        static ushort Crc(IEnumerable<byte> bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
