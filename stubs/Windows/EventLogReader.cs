// Stand-in for System.Diagnostics.Eventing.Reader (Windows event log query API): reads the entries of
// <state>/eventlogs/<Log>.jsonl and filters them with the QueryList/XPath subset the callers build.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using WindowsHost;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogException : Exception
    {
        public EventLogException()
        {
        }

        public EventLogException(string message)
            : base(message)
        {
        }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            PathType = pathType;
            Query = query;
        }

        internal string Path { get; }

        internal PathType PathType { get; }

        internal string Query { get; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> _records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            string path = eventQuery.Path;
            string xpath = eventQuery.Query;
            if (xpath != null && xpath.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                XElement select;
                try
                {
                    select = XDocument.Parse(xpath).Descendants("Select").FirstOrDefault();
                }
                catch (XmlException ex)
                {
                    throw new EventLogException("The specified query is invalid. " + ex.Message);
                }
                if (select == null)
                {
                    throw new EventLogException("The specified query is invalid.");
                }
                path = (string)select.Attribute("Path") ?? (string)select.Parent?.Attribute("Path") ?? path;
                xpath = select.Value;
            }
            Func<EventLogRecordData, bool> filter = XPathFilter.Parse(string.IsNullOrWhiteSpace(xpath) ? "*" : xpath);

            string file = eventQuery.PathType == PathType.FilePath ? path : EventLogStore.LogPath(path ?? "");
            if (string.IsNullOrEmpty(path) || !File.Exists(file))
            {
                throw new EventLogNotFoundException("The specified channel could not be found.");
            }
            string logName = System.IO.Path.GetFileNameWithoutExtension(file);
            _records = new Queue<EventRecord>(EventLogStore.Read(file).Where(filter).OrderBy(r => r.Index)
                .Select(r => new EventRecord(r, logName)));
        }

        public EventRecord ReadEvent()
        {
            return _records.Count > 0 ? _records.Dequeue() : null;
        }

        public void Dispose()
        {
            _records.Clear();
        }
    }

    public class EventRecord : IDisposable
    {
        private readonly EventLogRecordData _record;

        internal EventRecord(EventLogRecordData record, string logName)
        {
            _record = record;
            LogName = logName;
        }

        public int Id
        {
            get { return (int)(_record.InstanceId.Value & 0xFFFF); }
        }

        public byte? Level
        {
            get { return XPathFilter.LevelOf(_record); }
        }

        public string LevelDisplayName
        {
            get
            {
                switch (Level)
                {
                    case 1: return "Critical";
                    case 2: return "Error";
                    case 3: return "Warning";
                    case 0:
                    case 4: return "Information";
                    case 5: return "Verbose";
                    default: return null;
                }
            }
        }

        public long? RecordId
        {
            get { return _record.Index; }
        }

        public string ProviderName
        {
            get { return _record.Source; }
        }

        public string MachineName
        {
            get { return _record.MachineName; }
        }

        public short? Opcode
        {
            get { return _record.Opcode ?? 0; }
        }

        public string OpcodeDisplayName
        {
            get
            {
                switch (Opcode)
                {
                    case 0: return "Info";
                    case 1: return "Start";
                    case 2: return "Stop";
                    default: return null;
                }
            }
        }

        public int? Task
        {
            get { return _record.CategoryNumber; }
        }

        public string TaskDisplayName
        {
            get { return _record.Task; }
        }

        public IEnumerable<string> KeywordsDisplayNames
        {
            get
            {
                List<string> keywords = new List<string>(_record.Keywords ?? new string[0]);
                if (_record.EntryType == EventLogEntryType.SuccessAudit)
                {
                    keywords.Add("Audit Success");
                }
                else if (_record.EntryType == EventLogEntryType.FailureAudit)
                {
                    keywords.Add("Audit Failure");
                }
                else if (keywords.Count == 0)
                {
                    keywords.Add("Classic");
                }
                return keywords;
            }
        }

        public DateTime? TimeCreated
        {
            get { return _record.TimeGenerated?.LocalDateTime; }
        }

        /// <summary>
        /// The framework's SecurityIdentifier throws on Linux (even its != operator), so the SID
        /// comes in the stand-in SecurityIdentifier (SecurityIdentifier.cs) with the same Value.
        /// </summary>
        public SecurityIdentifier UserId
        {
            get { return _record.UserSid == null ? null : new SecurityIdentifier(_record.UserSid); }
        }

        public string LogName { get; }

        public string FormatDescription()
        {
            return _record.Message;
        }

        public void Dispose()
        {
        }
    }

    // Evaluates the XPath subset used on event queries: "*" or "*[System[expr]]" where expr combines
    // with and/or/parentheses the terms Level=N, EventID=N, EventRecordID<op>N and
    // TimeCreated[timediff(@SystemTime) <op> MS].
    internal sealed class XPathFilter
    {
        private static readonly Regex TokenPattern = new Regex(@"\s*(<=|>=|!=|[<>=()\[\]*]|@?[A-Za-z_][\w]*|\d+|\S)");

        private readonly List<string> _tokens;
        private int _position;

        private XPathFilter(string xpath)
        {
            _tokens = TokenPattern.Matches(xpath).Select(m => m.Groups[1].Value).ToList();
        }

        public static byte LevelOf(EventLogRecordData record)
        {
            if (record.Level != null)
            {
                return record.Level.Value;
            }
            return record.EntryType == EventLogEntryType.Error ? (byte)2 : record.EntryType == EventLogEntryType.Warning ? (byte)3 : (byte)4;
        }

        public static Func<EventLogRecordData, bool> Parse(string xpath)
        {
            XPathFilter parser = new XPathFilter(xpath.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&"));
            Func<EventLogRecordData, bool> filter = r => true;
            parser.Expect("*");
            if (parser.Accept("["))
            {
                parser.Expect("System");
                parser.Expect("[");
                filter = parser.ParseOr();
                parser.Expect("]");
                parser.Expect("]");
            }
            if (parser._position != parser._tokens.Count)
            {
                throw Invalid();
            }
            return filter;
        }

        private Func<EventLogRecordData, bool> ParseOr()
        {
            Func<EventLogRecordData, bool> left = ParseAnd();
            while (Accept("or"))
            {
                Func<EventLogRecordData, bool> first = left;
                Func<EventLogRecordData, bool> second = ParseAnd();
                left = r => first(r) || second(r);
            }
            return left;
        }

        private Func<EventLogRecordData, bool> ParseAnd()
        {
            Func<EventLogRecordData, bool> left = ParseTerm();
            while (Accept("and"))
            {
                Func<EventLogRecordData, bool> first = left;
                Func<EventLogRecordData, bool> second = ParseTerm();
                left = r => first(r) && second(r);
            }
            return left;
        }

        private Func<EventLogRecordData, bool> ParseTerm()
        {
            if (Accept("("))
            {
                Func<EventLogRecordData, bool> inner = ParseOr();
                Expect(")");
                return inner;
            }
            string name = Next();
            if (name == "TimeCreated")
            {
                Expect("[");
                Expect("timediff");
                Expect("(");
                Expect("@SystemTime");
                Expect(")");
                Func<long, bool> compareAge = ParseComparison();
                Expect("]");
                return r => compareAge((long)(DateTimeOffset.Now - r.TimeGenerated.Value).TotalMilliseconds);
            }
            Func<long, bool> compare = ParseComparison();
            switch (name)
            {
                case "Level": return r => compare(LevelOf(r));
                case "EventID": return r => compare(r.InstanceId.Value & 0xFFFF);
                case "EventRecordID": return r => compare(r.Index.Value);
                default: throw Invalid();
            }
        }

        private Func<long, bool> ParseComparison()
        {
            string op = Next();
            long value;
            if (!long.TryParse(Next(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                throw Invalid();
            }
            switch (op)
            {
                case "=": return v => v == value;
                case "!=": return v => v != value;
                case "<": return v => v < value;
                case "<=": return v => v <= value;
                case ">": return v => v > value;
                case ">=": return v => v >= value;
                default: throw Invalid();
            }
        }

        private string Next()
        {
            if (_position >= _tokens.Count)
            {
                throw Invalid();
            }
            return _tokens[_position++];
        }

        private bool Accept(string token)
        {
            if (_position < _tokens.Count && _tokens[_position] == token)
            {
                _position++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Invalid();
            }
        }

        private static EventLogException Invalid()
        {
            return new EventLogException("The specified query is invalid.");
        }
    }
}
