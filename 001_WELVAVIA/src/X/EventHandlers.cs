/*
 * Delegate signatures for peer, team, check-in, check-out, logging and unread-mark events;
 * CheckOutHandler takes two strings whose roles the signature leaves unnamed.
 */
using System;

namespace WELVAVIA.X
{
    public delegate void PeerEventHandler(Peer peer);
    public delegate void PeerTeamEventHandler(Peer peer, Team team);
    public delegate void TeamEventHandler(Team team);
    public delegate void CheckInHandler();
    public delegate void CheckOutHandler(string s1, string s2);
    public delegate void RemoteCheckInHandler();
    public delegate void LoggerHandler(String filename);
    public delegate void MarkUnreadHandler(MarkUnread markUnread);
}
