/*
 * Sends a DoesUserExist request holding one email address over a fresh, non-persistent server
 * connection. The reply body is not read, so callers learn the outcome only from the status and
 * error that the base class records.
 */
using System;
using System.Net.Sockets;
using System.Xml;

namespace WELVAVIA.X
{
    public class DoesUserExist : NewServerConnection
    {
        String _userEmail;
        public DoesUserExist (String baseParameter, String baseParameter2, String email) : base (baseParameter, baseParameter2)
        {
            _userEmail = email;
        }
        ~DoesUserExist()
        {
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            request.SetAttribute("Command", "DoesUserExist");
            request.SetAttribute("Email", _userEmail);
        }

        public override void  ProcessXmlResponse(System.Xml.XmlElement response)
        {
        }
    };

}
