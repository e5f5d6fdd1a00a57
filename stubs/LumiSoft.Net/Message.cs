// Stand-in for LumiSoft.Net's SIP header values: name-addresses and the Event header.
using System;

namespace LumiSoft.Net.SIP.Message
{
    public class SIP_t_NameAddress
    {
        public SIP_t_NameAddress(string value)
        {
        }

        public AbsoluteUri Uri { get; private set; }

        public bool IsSipOrSipsUri
        {
            get { throw new NotImplementedException(); }
        }
    }

    public class SIP_t_ContactParam
    {
        public SIP_t_NameAddress Address { get; private set; }
    }

    public class SIP_t_Event
    {
        public SIP_t_Event(string value)
        {
        }

        public string EventType { get; set; }

        public string ToStringValue()
        {
            throw new NotImplementedException();
        }
    }
}
