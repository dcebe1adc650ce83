// Stands in for Dart.Snmp's message classes (RequestMessage, SetMessage, ResponseMessage,
// Trap2Message...), SnmpVersion and ErrorStatus, with the v1/v2c (community) encoding of RFC 1157/3416.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Dart.Snmp
{
    // Wire values of msgVersion; each version has two names.
    public enum SnmpVersion
    {
        One = 0,
        Two = 1,
        V2c = 1,
        Three = 3,
        V3 = 3
    }

    // error-status values of RFC 3416; Okay is another name for NoError.
    public enum ErrorStatus
    {
        NoError = 0,
        Okay = 0,
        TooBig = 1,
        NoSuchName = 2,
        BadValue = 3,
        ReadOnly = 4,
        GenErr = 5,
        NoAccess = 6,
        WrongType = 7,
        WrongLength = 8,
        WrongEncoding = 9,
        WrongValue = 10,
        NoCreation = 11,
        InconsistentValue = 12,
        ResourceUnavailable = 13,
        CommitFailed = 14,
        UndoFailed = 15,
        AuthorizationError = 16,
        NotWritable = 17,
        InconsistentName = 18
    }

    // Per-message SNMPv3 data: the USM user, and what a reply must echo.
    public class MessageSecurity
    {
        public User User { get; set; }
        internal byte? Flags { get; set; }
        internal int MsgId { get; set; }
        internal byte[] ContextEngineId { get; set; }
        internal byte[] ContextName { get; set; }
    }

    public abstract class Message
    {
        private static int _nextId = Environment.TickCount & 0x7FFF;

        public SnmpVersion Version { get; set; } = SnmpVersion.V2c;
        public string Community { get; set; } = "public";
        public int RequestId { get; set; } = Interlocked.Increment(ref _nextId);
        public List<Variable> Variables { get; } = new List<Variable>();
        public MessageSecurity Security { get; } = new MessageSecurity();
        internal abstract byte PduTag { get; }
        internal virtual int ErrorField => 0;
        internal virtual int IndexField => 0;

        internal virtual IEnumerable<Variable> WireVariables()
        {
            return Variables;
        }

        internal byte[] EncodePdu()
        {
            byte[][] binds = WireVariables().Select(v => v.Encode()).ToArray();
            return Ber.Seq(PduTag, Ber.Int(RequestId), Ber.Int(ErrorField), Ber.Int(IndexField), Ber.Seq(Ber.Sequence, binds));
        }

        // v1/v2c message: SEQUENCE { version, community, PDU }.
        internal byte[] EncodeCommunity()
        {
            return Ber.Seq(Ber.Sequence, Ber.Int((int)Version), Ber.Octets(Encoding.UTF8.GetBytes(Community ?? "")), EncodePdu());
        }

        // Reads a request PDU; other PDU types (responses, traps, GETBULK) give null.
        internal static RequestMessage DecodeRequestPdu(BerReader reader)
        {
            byte tag = reader.Next(out int start, out int length);
            RequestMessage m;
            switch (tag)
            {
                case 0xA0: m = new GetMessage(); break;
                case 0xA1: m = new GetNextMessage(); break;
                case 0xA3: m = new SetMessage(); break;
                default: return null;
            }
            var pdu = new BerReader(reader.Buffer, start, start + length);
            m.RequestId = (int)pdu.ReadInt();
            pdu.ReadInt();
            pdu.ReadInt();
            BerReader list = pdu.Enter(Ber.Sequence);
            while (list.More)
            {
                BerReader bind = list.Enter(Ber.Sequence);
                string id = Ber.OidString(Ber.ReadOid(bind.Read(Ber.Oid)));
                byte valueTag = bind.Next(out byte[] content);
                m.Variables.Add(new Variable(id, SimpleTaggedType.Decode(valueTag, content)));
            }
            return m;
        }

        public override string ToString()
        {
            string who = Version == SnmpVersion.Three
                ? "user '" + (Security.User != null ? Security.User.Name : "") + "'"
                : "community '" + Community + "'";
            string trap = this is Trap2Message t ? " trap " + t.Oid + " uptime " + t.SysUpTime : "";
            return string.Format("{0} {1} {2} id {3}{4}: {5}", GetType().Name, Version, who, RequestId, trap,
                string.Join("; ", Variables.Select(v => v.ToString())));
        }
    }

    public abstract class RequestMessage : Message
    {
        // Where the request came from; replies go back there.
        public IPEndPoint Origin { get; internal set; }
    }

    public class GetMessage : RequestMessage
    {
        internal override byte PduTag => 0xA0;
    }

    public class GetNextMessage : RequestMessage
    {
        internal override byte PduTag => 0xA1;
    }

    public class SetMessage : RequestMessage
    {
        internal override byte PduTag => 0xA3;
    }

    public class ResponseMessage : Message
    {
        public ErrorStatus ErrorStatus { get; set; }
        public int ErrorIndex { get; set; }
        internal override byte PduTag => 0xA2;
        internal override int ErrorField => (int)ErrorStatus;
        internal override int IndexField => ErrorIndex;
    }

    // SNMPv2-Trap: sysUpTime.0 and snmpTrapOID.0 go first, then Variables.
    public class Trap2Message : Message
    {
        public string Oid { get; set; }
        public string Description { get; set; }
        public long SysUpTime { get; set; }
        internal override byte PduTag => 0xA7;

        internal override IEnumerable<Variable> WireVariables()
        {
            yield return new Variable("1.3.6.1.2.1.1.3.0", new SimpleType.TimeTicks(SysUpTime));
            yield return new Variable("1.3.6.1.6.3.1.1.4.1.0", new SimpleType.ObjectIdentifier(Oid));
            foreach (Variable v in Variables)
            {
                yield return v;
            }
        }
    }

    // SNMPv3 Report, sent by the agent's USM on discovery and security errors.
    internal class ReportMessage : Message
    {
        internal override byte PduTag => 0xA8;
    }
}
