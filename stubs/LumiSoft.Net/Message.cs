// Stand-in for LumiSoft.Net's SIP header values: name-addresses and the Event header.

namespace LumiSoft.Net.SIP.Message
{
    public class SIP_t_NameAddress
    {
        /// <summary>
        /// Takes "sip:user@host", "&lt;sip:user@host&gt;;params" or "Name &lt;sip:user@host&gt;".
        /// </summary>
        public SIP_t_NameAddress(string value)
        {
            int open = value.IndexOf('<');
            int close = value.IndexOf('>', open + 1);
            // Without angle brackets, what follows a ';' belongs to the header, not the URI.
            string uri = open >= 0 && close > open ? value.Substring(open + 1, close - open - 1) : value.Split(';')[0];
            Uri = AbsoluteUri.Parse(uri.Trim());
        }

        public AbsoluteUri Uri { get; private set; }

        public bool IsSipOrSipsUri
        {
            get { return Uri.Scheme == "sip" || Uri.Scheme == "sips"; }
        }
    }

    public class SIP_t_ContactParam
    {
        internal SIP_t_ContactParam(string value)
        {
            Address = new SIP_t_NameAddress(value);
        }

        public SIP_t_NameAddress Address { get; private set; }
    }

    public class SIP_t_Event
    {
        /// <summary>
        /// The header value is kept whole: EventType and ToStringValue give it back as received.
        /// </summary>
        public SIP_t_Event(string value)
        {
            EventType = value;
        }

        /// <summary>
        /// Sent verbatim as the Event header's value.
        /// </summary>
        public string EventType { get; set; }

        public string ToStringValue()
        {
            return EventType;
        }
    }
}
