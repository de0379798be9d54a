/*
 * Defines bit flags for the OverrideFlags field of each exception record.
 * AppointmentRecurrencePattern tests each flag to decide which optional fields follow in the
 * recurrence blob.
 */
namespace WELVAVIA.X.Outlook
{
	public class MsOxoCal
		{
		//http://msdn.microsoft.com/en-us/library/vstudio/ee160964.aspx
		public const ushort dispidApptRecur = 0x8216;
		public const ushort ARO_SUBJECT = 0x0001;
		public const ushort ARO_MEETINGTYPE = 0x0002;
		public const ushort ARO_REMINDERDELTA = 0x0004;
		public const ushort ARO_REMINDER = 0x0008;
		public const ushort ARO_LOCATION = 0x0010;
		public const ushort ARO_BUSYSTATUS = 0x0020;
		public const ushort ARO_ATTACHMENT = 0x0040;
		public const ushort ARO_SUBTYPE = 0x0080;
		public const ushort ARO_APPTCOLOR = 0x0100;
		public const ushort ARO_EXCEPTIONAL_BODY = 0x0200;
		}
	}
