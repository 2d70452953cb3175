// Stand-in for the Windows event log (System.Diagnostics.Eventing.Reader), which Mono lacks.
// Compiled only off Windows. It reads a channel from the file where this machine keeps it:
// %SystemRoot%\System32\winevt\Logs\<channel, "/" written "%4">.xml, holding the channel's events
// oldest first as <Events><Event><System><EventID/><TimeCreated SystemTime=""/></System>
// <EventData><Data/>…</EventData></Event>…</Events>. The query is XPath, evaluated against <Events>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    public class EventLogQuery
    {
        internal readonly string Channel;
        internal readonly string Query;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Channel = path;
            Query = query;
        }

        public bool ReverseDirection { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        readonly List<XmlElement> _events = new List<XmlElement>();
        int _next;

        public EventLogReader(EventLogQuery query)
        {
            string root = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            string file = Path.Combine(root, "System32", "winevt", "Logs", query.Channel.Replace("/", "%4") + ".xml");
            // A channel that doesn't exist throws, as on Windows.
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlNode n in doc.DocumentElement.SelectNodes(query.Query))
                if (n is XmlElement) _events.Add((XmlElement)n);
            if (query.ReverseDirection) _events.Reverse();
        }

        public EventRecord ReadEvent()
        {
            return _next < _events.Count ? new EventRecord(_events[_next++]) : null;
        }

        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        readonly List<EventProperty> _properties = new List<EventProperty>();

        internal EventRecord(XmlElement e)
        {
            Id = int.Parse(e.SelectSingleNode("System/EventID").InnerText.Trim());
            XmlAttribute t = (XmlAttribute)e.SelectSingleNode("System/TimeCreated/@SystemTime");
            if (t != null) TimeCreated = XmlConvert.ToDateTime(t.Value, XmlDateTimeSerializationMode.Local);
            foreach (XmlNode d in e.SelectNodes("EventData/Data")) _properties.Add(new EventProperty(d.InnerText));
        }

        public int Id { get; private set; }
        public DateTime? TimeCreated { get; private set; }
        public IList<EventProperty> Properties { get { return _properties; } }

        public void Dispose() { }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }

        public object Value { get; private set; }
    }
}
