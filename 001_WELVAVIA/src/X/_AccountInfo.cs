/*
 * Fetches a user's teams and devices with a GetTeamsAndDevices request. AccountInfoBase writes
 * either an id-based request or an email-and-password request. When custom data was asked for, it
 * decodes each TEAM element's CustomData in place. It then stores the whole response as XML text
 * for GetResponse. The new-connection wrapper uses email and password with user id 0; the
 * persistent one uses user id and email without a password.
 */
using System;
using System.Net.Sockets;
using System.Xml;

namespace WELVAVIA.X

{
    class AccountInfoBase
    {
        public String _serverResponse;
        public ulong _userUniqueId;
        public String _userEmail;
        public String _password;
        public bool _returnCustomData;
        public bool _returnInvitationUsers;

        public void PopulateXmlRequest(XmlElement request)
        {
            request.SetAttribute("Command", "GetTeamsAndDevices");
            // A non-zero user id selects the id path, which sends no password. Zero, as set by
            // AccountInfoNew, sends email and password instead. Both paths send the two flags as 1
            // or 0.
            if (_userUniqueId != 0)
            {
                request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
                request.SetAttribute("Email", _userEmail);
                request.SetAttribute("ReturnCustomData", _returnCustomData?"1":"0");
                request.SetAttribute("ReturnInvitedTeamUsers", _returnInvitationUsers?"1":"0");
            }
            else
            {
                request.SetAttribute("Email", _userEmail);
                request.SetAttribute("Password", _password);
                request.SetAttribute("ReturnCustomData", _returnCustomData?"1":"0");
                request.SetAttribute("ReturnInvitedTeamUsers", _returnInvitationUsers?"1":"0");
            }
        }

        public void ProcessXmlResponse(XmlElement response)
        {
            if (_returnCustomData)
            {
                // Walks the response's direct children, casting each to XmlElement. A text or
                // comment child would make the cast throw InvalidCastException, so the response
                // must contain only element children.
                for (XmlElement team = (XmlElement)response.FirstChild; team != null; team = (XmlElement)team.NextSibling)
                {
                    if (team.Name=="TEAM")
                    {
                        String customData = Utilities.DecodeDecompress(team.GetAttribute("CustomData"));
                        // The encoded attribute is replaced with decoded text, so the stored XML
                        // holds plain custom data.
                        team.SetAttribute("CustomData", customData);
                    }
                }
            }

            // Captured after decoding, so the text reflects the rewritten attributes. It stays
            // null if no successful reply arrives.
            _serverResponse = response.OuterXml;
        }

        public String GetResponse()
        {
            return _serverResponse;
        }
    }

    public class AccountInfoNew : NewServerConnection
    {
        AccountInfoBase _baseObject = new AccountInfoBase();
        /// <summary>
        /// defaultKey goes to the base, so this request is sent with that key whenever it is
        /// non-empty.
        /// </summary>
        public AccountInfoNew (String serverPublicKey, String defaultKey, String userEmail, String password, Boolean returnCustomData, Boolean returnInvitationUsers) : base (serverPublicKey, defaultKey) 
        {
            _baseObject._userUniqueId = 0;
            _baseObject._userEmail = userEmail;
            _baseObject._password = password;
            _baseObject._returnCustomData = returnCustomData;
            _baseObject._returnInvitationUsers = returnInvitationUsers;
        }

        public override void PopulateXmlRequest(XmlElement request)
        {
            _baseObject.PopulateXmlRequest(request);
        }

        public override void ProcessXmlResponse(XmlElement response)
        {
            _baseObject.ProcessXmlResponse(response);
        }

        public override String GetResponse()
        {
            return _baseObject.GetResponse();
        }
    }

    public class AccountInfoPersistent : PersistentServerConnection
    {
        AccountInfoBase _baseObject = new AccountInfoBase();
        /// <summary>
        /// No password is taken here, so a non-zero user id is what selects the id-based request.
        /// </summary>
        public AccountInfoPersistent(ServerConnection baseParameter, ulong userUniqueId, String userEmail, Boolean returnCustomData, Boolean returnInvitationUsers)
            : base(baseParameter)
        {
            _baseObject._userUniqueId = userUniqueId;
            _baseObject._userEmail = userEmail;
            _baseObject._returnCustomData = returnCustomData;
            _baseObject._returnInvitationUsers = returnInvitationUsers;
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            _baseObject.PopulateXmlRequest(request);
        }

        public override void ProcessXmlResponse(System.Xml.XmlElement response)
        {
            _baseObject.ProcessXmlResponse(response);
        }

        public override String GetResponse()
        {
            return _baseObject.GetResponse();
        }
    }

}
